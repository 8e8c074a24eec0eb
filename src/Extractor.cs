/*
 * Unpacks an archive into a destination folder by choosing one engine: the AlzEgg, own 7z, own
 * RAR4 or own ZIP readers, a decrypting RAR pipe fed into libarchive, libarchive itself, or the
 * system tar.exe as a fast path whose result is checked and thrown away if doubtful. Run resolves
 * numbered volumes and wraps RunCore, which probes the file once and then loops over passes,
 * retrying only after a wrong password. Each pass builds a Job holding options, progress, result
 * and all bookkeeping sets, guarded by Job.Lock where the ZIP path writes in parallel. Engines
 * route entry names through PathGuard and then Place or the ZIP planner to settle name clashes,
 * and write bytes through WriteOut.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaLia
{
    /// <summary>압축 풀기 본체.</summary>
    public static class Extractor
    {
        /// <summary>
        /// Each thread that runs WriteOut creates its own 256 KiB buffer here on first use, so the
        /// parallel ZIP workers never share one.
        /// </summary>
        [ThreadStatic]
        static byte[] _buf;

        /// <summary>
        /// 압축 풀기의 단일 진입점.
        /// ct: 취소 신호.
        /// </summary>
        public static ExtractResult Run(string archive, ExtractOptions o, IExtractUi ui, ExtractProgress prog, CancellationToken ct)
        {
            // Made absolute first so the volume lookup and every later path comparison work on the
            // same full path.
            archive = Path.GetFullPath(archive);
            if (!File.Exists(archive)) throw new FileNotFoundException("압축 파일이 없습니다.", archive);

            // For a numbered multi-part set, extraction starts from the first part even when a
            // later part was chosen; a null result means a single file.
            var volumes = Volumes.Numbered(archive);
            if (volumes != null)
            {
                archive = volumes[0].Path;
            }
            // 다음 조각이 빠졌을 수 있으면, 실패했을 때 그 파일을 가리키는 경고를 붙인다.
            string missing = Volumes.MaybeMissingNext(volumes);
            // With no suspected gap, the core result and its exceptions pass through untouched.
            if (missing == null) return RunCore(archive, volumes, o, ui, prog, ct);

            string warn = "마지막 조각이 없을 수 있어요(" + missing + " 파일이 있는지 보세요)";
            try
            {
                var r = RunCore(archive, volumes, o, ui, prog, ct);
                // The hint is added only when some entries failed; a run with no failures returns
                // without it.
                if (r.Failed.Count > 0) r.Warnings.Add(warn);
                return r;
            }
            catch (OperationCanceledException) { throw; }
            catch (WrongPasswordException) { throw; }
            catch (Exception e)
            {
                // Other errors are rewrapped with the hint in the message, while cancellation and
                // wrong password keep their types because RunCore and the caller react to those
                // types.
                throw new InvalidDataException(e.Message + " — " + warn, e);
            }
        }

        /// <summary>
        /// Probes the archive once, then loops: each pass builds a new result and Job, runs one
        /// engine and finishes the output, or on WrongPasswordException discards the pass, asks for
        /// a password and tries again.
        /// </summary>
        static ExtractResult RunCore(string archive, List<VolumePart> volumes, ExtractOptions o, IExtractUi ui, ExtractProgress prog, CancellationToken ct)
        {
            // The destination defaults to the archive's own folder.
            string destRoot = Path.GetFullPath(o.DestRoot ?? Path.GetDirectoryName(archive));
            string baseName = BaseName(archive);

            string zone = null;
            // The zone mark is read only when it will be copied onto written files, which never
            // happens in test mode; a read failure simply leaves it null.
            if (o.PropagateZone && !o.TestOnly)
            {
                try { zone = Native.ReadZone(archive); } catch (IOException) { }
            }

            ZipArchiveInfo zip = null;          // 우리 리더로 풀 때
            ZipArchiveInfo zipAll = null;       // tar 빠른길에 넘길 전체 판단용
            string zipCharset = null;
            // The AlzEgg check is not made for multi-part sets, so such sets never take that
            // engine.
            var egg = volumes == null ? AlzEgg.Sniff(archive) : null;
            var ae = egg != null ? AlzEgg.Open(archive) : null;
            bool isSevenZ = false;
            // 7z goes to the own engine when NeedsOwnEngine says so, or for any 7z when Own7z is
            // set; ForceLibArchive turns off both checks.
            if (ae == null && !o.ForceLibArchive)
            {
                Stream probe = volumes != null ? new VolumeStream(volumes) : new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
                using (probe) { isSevenZ = SevenZip.NeedsOwnEngine(probe) || (o.Own7z && SevenZip.IsSevenZ(probe)); }
            }
            string first = volumes != null ? volumes[0].Path : archive;
            // Encryption is detected on the first part only, and only when no own engine has
            // claimed the file.
            bool encrypted = ae == null && !isSevenZ && RarCrypt.IsEncrypted(first);
            if (encrypted && volumes != null)
                throw new UnsupportedArchiveException("나눈 암호 RAR 은 아직 풀지 못합니다.");
            // Solid RAR4 always takes the own RAR4 engine; other RAR4 files only with OwnRar.
            bool solidRar = ae == null && !isSevenZ && (Rar4Reader.IsSolidRar4(first) || (o.OwnRar && Rar4Reader.IsRar4(first)));
            List<ZipEntry> zipOrder = null;

            // A normal open that throws InvalidDataException is treated the same as a file that is
            // not a ZIP.
            try { zipAll = ZipReader.TryOpen(archive, false, volumes); }
            catch (InvalidDataException) { zipAll = null; }
            bool zipSalvage = false;
            // 보통대로 열리지 않으면 손상 항목을 드러낼 수 있게 살려 연다.
            if (zipAll == null)
            {
                ZipArchiveInfo zipR = null;
                try { zipR = ZipReader.TryOpen(archive, true, volumes); }
                catch (InvalidDataException) { }
                if (zipR != null && zipR.Entries.Any(e => e.Damage != null)) { zipAll = zipR; zipSalvage = true; }
            }
            // Names are decoded as CP949 only when the reader reported that charset, otherwise as
            // UTF-8. The own ZIP path is used only when every entry method is supported and
            // nothing was salvaged; otherwise the central list sorted by local header offset is
            // kept so libarchive's entries, which arrive in file order, can be paired with it.
            if (zipAll != null) { zipCharset = zipAll.NameEncodingName == "CP949" ? "CP949" : "UTF-8"; if (!o.ForceLibArchive && !zipSalvage && zipAll.Entries.All(ZipReader.MethodSupported)) zip = zipAll; else zipOrder = zipAll.Entries.OrderBy(e => e.LocalHeaderOffset).ToList(); }
            // A gzip file is decompressed completely once before anything is written, so a corrupt
            // one fails here with no output.
            if (IsGzip(archive)) VerifyGzip(archive, volumes, ct);

            // Shared across password retries: paths written in an earlier pass count as this job's
            // own, so a retry overwrites them instead of renaming.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string pw = o.Password;
            // asked records that a prompt already happened, so the next prompt can be told that
            // the previous password was wrong.
            bool asked = false;
            string baseTarget = Path.Combine(destRoot, baseName);
            for (;;)
            {
                var r = new ExtractResult();
                string outDir = null, staging = null;

                // Folder mode uses staging only while nothing has been written and the target name
                // is free, because then the staging folder can simply be renamed into place.
                bool fresh = o.Mode == ExtractMode.Folder && written.Count == 0
                             && !File.Exists(PathGuard.Long(baseTarget))
                             && !Directory.Exists(PathGuard.Long(baseTarget));
                if (!o.TestOnly)
                {
                    if (o.Mode == ExtractMode.Smart || fresh)
                    {
                        // The staging folder carries the first six hex digits of a new Guid and
                        // stays hidden until FinishSmart or FinishFolder unhides or empties it.
                        staging = Path.Combine(destRoot, ".보따리-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                        var di = Directory.CreateDirectory(PathGuard.Long(staging));
                        di.Attributes |= FileAttributes.Hidden;
                        outDir = staging;
                    }
                    else
                    {
                        // Here writes straight into the destination root and Folder into an
                        // existing or new base-name folder; in both, clashes with existing files
                        // follow o.Conflict.
                        outDir = o.Mode == ExtractMode.Here ? destRoot : baseTarget;
                        Directory.CreateDirectory(PathGuard.Long(outDir));
                    }
                }
                // Reported back to the caller through the options object.
                o.UsedStaging = staging != null;

                // Inside staging nothing exists beforehand, so the policy is Overwrite and Fresh
                // turns off the disk, conflict and link checks.
                var job = new Job
                {
                    Archive = archive, Options = o, Ui = ui, Prog = prog, Ct = ct,
                    OutDir = outDir, Result = r, Password = pw, Zone = zone,
                    Volumes = volumes, Written = written, BaseName = baseName,
                    ZipCharset = zipCharset, ZipOrder = zipOrder,
                    Policy = staging != null ? ConflictAction.Overwrite : o.Conflict,
                    Fresh = staging != null
                };
                // Progress restarts on every pass so a retry does not add to the previous count.
                prog.Done = 0; prog.Files = 0;
                try
                {
                    bool usedTar = false;
                    // The tar fast path applies only to a single-file archive that no own engine
                    // claimed, without encryption, while extracting into staging; UseTar makes the
                    // remaining checks.
                    if (staging != null && ae == null && !isSevenZ && !encrypted && !solidRar && volumes == null && UseTar(o, pw, zipAll))
                    {
                        usedTar = RunTar(job, zipAll);
                        if (!usedTar)
                        {
                            // tar 로 끝내지 못했으면 작업 폴더를 비우고 처음부터 다시 푼다.
                            if (!TryDeleteDir(staging))
                            {
                                r.Warnings.Add("tar 가 만든 작업 폴더 하나를 다 지우지 못했어요: " + staging);
                                // When the old staging folder cannot be removed, a new one is used
                                // so leftovers from tar never mix into the second attempt.
                                staging = Path.Combine(destRoot, ".보따리-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                                job.OutDir = staging;
                            }
                            Directory.CreateDirectory(PathGuard.Long(staging)).Attributes |= FileAttributes.Hidden;
                            // The result is reset to its state before tar ran, keeping only the
                            // leftover-folder warning.
                            r.Failed.Clear();
                            // This keeps only warnings that start with the prefix of the warning
                            // added just above. Changing one of the two texts without the other
                            // drops that warning.
                            r.Warnings.RemoveAll(w => !w.StartsWith("tar 가 만든 작업 폴더"));
                            r.Files = r.Dirs = r.Skipped = 0;
                            prog.Done = 0; prog.Files = 0;
                        }
                    }
                    if (!usedTar)
                    {
                        // Engine order: AlzEgg, own 7z, own RAR4 (which also covers encrypted
                        // solid RAR4), decrypting RAR through libarchive, own ZIP, and libarchive
                        // for everything else.
                        if (ae != null) RunAe(job, ae);
                        else if (isSevenZ) RunSevenZ(job);
                        else if (solidRar) RunRar4(job, encrypted);
                        else if (encrypted) RunRarCrypt(job);
                        else if (zip != null) { r.Engine = "보따리 ZIP 엔진"; RunZip(job, zip); }
                        else RunLib(job);
                    }

                    // Without staging the output is already in place; with staging, Smart mode
                    // chooses between moving out one item and renaming to a folder, and Folder
                    // mode renames staging to a unique base-name folder.
                    if (staging == null) r.OutputPath = outDir;
                    else if (o.Mode == ExtractMode.Smart) r.OutputPath = FinishSmart(staging, destRoot, baseName);
                    else r.OutputPath = FinishFolder(staging, baseTarget);
                    return r;
                }
                catch (WrongPasswordException)
                {
                    // The failed pass's staging folder is removed before prompting so the retry
                    // starts empty.
                    if (staging != null) TryDeleteDir(staging);
                    // The second argument is true only when a password was already tried; with no
                    // UI the answer is null.
                    pw = ui?.AskPassword(archive, asked && pw != null);
                    asked = true;
                    // A null answer ends the loop as a cancellation.
                    if (pw == null) throw new OperationCanceledException("암호 입력을 그만뒀습니다.");
                }
                catch
                {
                    // Every other failure also removes staging before rethrowing, so no hidden
                    // half-filled folder stays behind.
                    if (staging != null) TryDeleteDir(staging);
                    throw;
                }
            }
        }

        /// <summary>우리 ZIP 리더로 푸는 길(파일은 자기 파일이라 서로 안 건드려 병렬이 된다).</summary>
        static void RunZip(Job j, ZipArchiveInfo zip)
        {
            // Works in three stages: check the password on one entry, plan a target name for every
            // entry, then extract groups of entries in parallel with one archive stream per
            // worker.
            var r = j.Result;
            r.Warnings.AddRange(zip.Warnings);

            // 암호가 없으면 묻도록 바로 실패하고, 있으면 암호 항목 하나만 열어 맞는지 본다.
            var enc = zip.Entries.FirstOrDefault(e => e.Encrypted && !e.IsDirectory && e.Damage == null);
            // Damaged and folder entries are not used for the probe because they would fail for
            // other reasons.
            if (enc != null)
            {
                // With no password yet this fails at once, so RunCore prompts before any file is
                // written.
                if (j.Password == null) throw new WrongPasswordException();
                using (var src = OpenArchive(j))
                using (var probe = ZipReader.OpenEntry(src, zip, enc, j.Password))
                    probe.ReadByte();   // 1바이트만 풀어 본다. 암호가 틀리면 여기서 WrongPasswordException.
            }

            // ① 계획 세우기 — 이름을 정리해 충돌을 해소한다.
            var plan = new Dictionary<string, ZipEntry>(StringComparer.OrdinalIgnoreCase); // 위치 → 항목
            // Relative folders to create, filled from explicit folder entries only; parents of
            // files are handled after planning.
            var dirsNeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tells whether a candidate name already exists in the output folder; in staging or
            // test mode it answers false without looking.
            Func<string, bool> onDisk = alt =>
            {
                if (j.Fresh || j.Options.TestOnly) return false;
                string f = PathGuard.Combine(j.OutDir, alt);
                return File.Exists(PathGuard.Long(f)) || Directory.Exists(PathGuard.Long(f));
            };
            foreach (var e in zip.Entries)
            {
                // A name that ToSafeRelative rejects returns null and is counted as skipped with a
                // warning.
                var rel = PathGuard.ToSafeRelative(e.Name);
                if (rel == null) { SkipUnsafe(j, e.Name); continue; }
                if (e.IsSymlink)
                {
                    r.Warnings.Add("바로 가기(심볼릭 링크)는 만들지 않음: " + e.Name);
                    r.Skipped++;
                    continue;
                }
                // Entries marked damaged by the salvage open are reported as failed and left out
                // of the plan.
                if (e.Damage != null) { Fail(j, e.Name, e.Damage); continue; }
                if (e.IsDirectory) { dirsNeeded.Add(rel); continue; }
                // plan is case-insensitive, so 'A.txt' and 'a.txt' share a key. An exact repeat of
                // a name replaces the earlier entry; a name that only maps to the same key gets a
                // numbered name.
                if (plan.ContainsKey(rel))
                {
                    if (plan[rel].Name == e.Name) r.Warnings.Add("같은 이름이 두 번 있어 뒤의 것을 씀: " + e.Name);
                    else
                    {
                        // Example: rel 'docs\Read.me', already taken by another name, gives stem
                        // 'docs\Read' and ext '.me', so the candidates are 'docs\Read (2).me',
                        // 'docs\Read (3).me' and so on.
                        var stem = Path.Combine(Path.GetDirectoryName(rel) ?? "", Path.GetFileNameWithoutExtension(rel)); var ext = Path.GetExtension(rel);
                        var alt = rel;
                        // The first test is on rel itself, which is known to be taken, so the disk
                        // check begins at i > 2, on the first generated candidate.
                        for (int i = 2; plan.ContainsKey(alt) || dirsNeeded.Contains(alt) || (i > 2 && onDisk(alt)); i++) alt = stem + " (" + i + ")" + ext;
                        r.Warnings.Add("Windows 에서 같은 이름이 되는 항목이 있어 따로 풀었음: " + e.Name + " → " + Path.GetFileName(alt));
                        rel = alt;
                    }
                }
                // For exact repeats the last entry wins.
                plan[rel] = e;
            }
            // 같은 이름의 폴더가 있으면 파일 쪽에 숫자를 붙인다.
            var upper = new HashSet<string>(dirsNeeded, StringComparer.OrdinalIgnoreCase);
            // upper gets every ancestor folder of every planned file, in addition to the explicit
            // folder entries.
            foreach (var k in plan.Keys) for (var p = Path.GetDirectoryName(k); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) upper.Add(p);
            // A file whose path equals one of these folders would block it, so the file moves to a
            // numbered name; ToList lets plan change during the loop.
            foreach (var k in plan.Keys.Where(upper.Contains).ToList())
            {
                var e = plan[k]; plan.Remove(k);
                var stem = Path.Combine(Path.GetDirectoryName(k) ?? "", Path.GetFileNameWithoutExtension(k)); var ext = Path.GetExtension(k);
                var alt = k;
                for (int i = 2; plan.ContainsKey(alt) || upper.Contains(alt) || (i > 2 && onDisk(alt)); i++) alt = stem + " (" + i + ")" + ext;
                r.Warnings.Add("같은 이름의 폴더가 있어 따로 풀었음: " + e.Name + " → " + Path.GetFileName(alt));
                plan[alt] = e;
            }

            var list = new List<KeyValuePair<string, ZipEntry>>(plan);
            // The progress total is the sum of planned sizes, clamped against overflow.
            j.Prog.Total = SatSum(list.Select(p => p.Value.Size));

            if (!j.Options.TestOnly)
            {
                // Folder creation failures are recorded per folder and do not stop extraction.
                foreach (var dir in dirsNeeded)
                {
                    try { MakeDir(j, dir); } catch (Exception e) when (e is not OperationCanceledException) { Fail(j, dir, e.Message); }
                }
                // All parent folders are created before the parallel stage, so workers never race
                // to create them.
                foreach (var kv in list)
                {
                    try { var p = Path.GetDirectoryName(kv.Key); if (!string.IsNullOrEmpty(p)) MakeDir(j, p); }
                    catch (Exception e) when (e is not OperationCanceledException) { Fail(j, kv.Key, e.Message); }
                }
                // Outside staging, clashes with existing files are settled here once and in order,
                // which may prompt the user.
                if (!j.Fresh) list = ResolveConflicts(j, list);
            }
            // Counts explicit folder entries only.
            r.Dirs = dirsNeeded.Count;

            // 큰 파일은 저마다 한 작업, 작은 파일은 64개씩 묶어 한 작업. 작업마다 자기 스트림으로 읽는다.
            var big = list.Where(p => p.Value.Size >= 1024 * 1024).OrderByDescending(p => p.Value.Size).Select(p => new List<KeyValuePair<string, ZipEntry>> { p });
            var small = new List<List<KeyValuePair<string, ZipEntry>>>(); List<KeyValuePair<string, ZipEntry>> cur = null;
            foreach (var p in list)
            {
                if (p.Value.Size >= 1024 * 1024) continue;
                if (cur == null || cur.Count == 64) { cur = new List<KeyValuePair<string, ZipEntry>>(64); small.Add(cur); }
                cur.Add(p);
            }
            var groups = big.Concat(small).ToList();
            // By default the processor count is used, capped at 8 threads.
            int threads = j.Options.Threads > 0 ? j.Options.Threads : Math.Min(Environment.ProcessorCount, 8);
            var pt = new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = j.Ct };
            try
            {
                // NoBuffering hands out one group at a time. Each worker opens its own archive
                // stream in localInit and disposes it in localFinally, so a stream is never shared
                // between threads.
                Parallel.ForEach(Partitioner.Create(groups, EnumerablePartitionerOptions.NoBuffering), pt,
                    () => OpenArchive(j), (items, state, fs) =>
                    {
                        foreach (var it in items) ExtractZipEntry(j, zip, fs, it.Value, it.Key);
                        return fs;
                    }, fs => fs.Dispose());
            }
            catch (AggregateException aex)
            {
                // 취소가 섞여 있으면 취소를 먼저 올린다.
                var inner = aex.Flatten().InnerExceptions;
                // Cancellation takes precedence over other errors; otherwise the first error is
                // rethrown without the AggregateException wrapper.
                var c = inner.OfType<OperationCanceledException>().FirstOrDefault();
                throw c ?? inner[0];
            }
        }

        /// <summary>
        /// Opens a new read stream over the whole archive, through VolumeStream when volumes exist;
        /// the caller owns and disposes it.
        /// </summary>
        static Stream OpenArchive(Job j)
        {
            if (j.Volumes != null) return new VolumeStream(j.Volumes);
            return new FileStream(j.Archive, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
        }

        /// <summary>
        /// Extracts one planned entry to target. A failure on one entry, including a wrong password
        /// for that entry alone, is recorded and the worker moves on; only cancellation escapes.
        /// </summary>
        static void ExtractZipEntry(Job j, ZipArchiveInfo zip, Stream fs, ZipEntry en, string target)
        {
            j.Ct.ThrowIfCancellationRequested();
            j.Prog.Current = en.Name;
            try
            {
                // The CRC is checked only when the entry asks for it, and the extended
                // modification time is preferred over the DOS time.
                using (var src = ZipReader.OpenEntry(fs, zip, en, j.Password))
                    WriteOut(j, src, target, en.Size, en.CheckCrc ? en.Crc : null, en.HasMTime ? en.MTimeUtc : DosToUtc(en.DosDateTime));
            }
            catch (OperationCanceledException) { throw; }
            catch (WrongPasswordException) { Fail(j, en.Name, "암호가 맞지 않습니다"); }
            catch (Exception e) { Fail(j, en.Name, e.Message); }   // 손상 항목은 건너뛰고 이어 푼다
        }

        /// <summary>DOS 날짜·시간(지역 시간) → UTC.</summary>
        internal static DateTime DosToUtc(uint dt)
        {
            // The high 16 bits hold the date and the low 16 the time. Date: years after 1980 in
            // bits 9–15, month in bits 5–8, day in bits 0–4. Time: hour in bits 11–15, minute in
            // bits 5–10, seconds halved in bits 0–4, so a field of 29 means 58 seconds.
            int d = (int)(dt >> 16), t = (int)(dt & 0xFFFF);
            try
            {
                // The fields are read as local time and converted to UTC. An impossible value,
                // such as an all-zero word with month 0, throws and becomes MinValue, which
                // WriteOut reads as no time.
                return new DateTime((d >> 9 & 0x7F) + 1980, d >> 5 & 0xF, d & 0x1F,
                                    t >> 11, t >> 5 & 0x3F, (t & 0x1F) * 2, DateTimeKind.Local).ToUniversalTime();
            }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Base for FromUnix.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// These decoders throw instead of inserting replacement characters, which is how the name
        /// checks below detect bytes that do not fit a charset.
        /// </summary>
        internal static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        static readonly Encoding Cp949Strict = Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

        /// <summary>임시 파일로 기존 파일을 바꾼다.</summary>
        internal static void ReplaceInto(string tmpL, string targetL)
        {
            // ReadOnly·Hidden·System 이 켜진 파일은 Replace 를 쓰지 않고 옮겨서 바꾼다.
            var attrs = File.GetAttributes(targetL);
            // A file without these flags goes through File.Replace, which swaps the temp file into
            // place without keeping a backup.
            if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) == 0)
            {
                // The true argument makes File.Replace ignore metadata errors.
                try { File.Replace(tmpL, targetL, null, true); return; }
                catch (IOException)
                {
                    // If Replace failed but the target is gone and the temp file remains, a plain
                    // move finishes the job; if the target still exists, control falls through to
                    // the backup route below.
                    if (!File.Exists(targetL))
                    {
                        if (File.Exists(tmpL)) { File.Move(tmpL, targetL); return; }
                        throw;
                    }
                }
            }

            // The backup route: rename the target to a random name beside it, move the temp file
            // in, and move the backup back if that step fails.
            string target = PathGuard.Unprefix(targetL);
            targetL = PathGuard.ForceLong(target);
            var backup = PathGuard.ForceLong(Path.Combine(Path.GetDirectoryName(target), ".~btr-old-" + Guid.NewGuid().ToString("N")));
            File.Move(targetL, backup);
            try { File.Move(tmpL, targetL); }
            catch { File.Move(backup, targetL); throw; }
            // The backup is removed only once the new file is in place.
            Native.DeleteName(backup);
        }

        /// <summary>
        /// Copies src to rel under OutDir, or in test mode only reads it, checking size and CRC,
        /// setting the modification time and zone mark and recording the path. crcWant is a known
        /// CRC, crcOk a predicate for engines that check elsewhere, and an expected size below zero
        /// disables the size limit.
        /// </summary>
        static void WriteOut(Job j, Stream src, string rel, long expected, uint? crcWant, DateTime mtimeUtc, Func<uint, bool> crcOk = null)
        {
            // 스레드마다 버퍼 하나를 되쓴다.
            if (_buf == null) _buf = new byte[256 * 1024];
            var buf = _buf;
            uint crc = 0; long wrote = 0;

            // Test mode writes nothing: it reads, computes the checksum and counts.
            if (j.Options.TestOnly)
            {
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) { crc = Crc32.Update(crc, buf, 0, n); wrote += n; Interlocked.Add(ref j.Prog.Done, n); j.Ct.ThrowIfCancellationRequested(); }
                if (crcWant.HasValue && crc != crcWant.Value || crcOk != null && !crcOk(crc)) throw new InvalidDataException("CRC가 맞지 않습니다(파일 손상)");
                Interlocked.Increment(ref j.Prog.Files);
                lock (j.Lock) { j.Result.Files++; j.Result.Bytes += wrote; }
                return;
            }

            string full = PathGuard.Combine(j.OutDir, rel);
            // 대상 폴더 안의 정션·심링크를 거쳐 밖으로 쓰지 않는다.
            if (j.ThroughLink(full)) throw new IOException("대상 폴더 안의 연결(정션·링크)을 거쳐 쓰지 않음");
            // A path already written in this job, or marked for overwrite by ResolveOne, is
            // written to a temp sibling and swapped in; any other path is created directly.
            bool replace;
            lock (j.Lock) replace = j.Replace.Contains(full) || j.Written.Contains(full);
            // The temp file sits in the target's own folder under a '.~btr-' name.
            string tmp = replace ? Path.Combine(Path.GetDirectoryName(full), ".~btr-" + Guid.NewGuid().ToString("N")) : full;
            bool created = false, moved = false;
            try
            {
                // CreateNew refuses a file that already exists, so a direct write never
                // overwrites. The FileStream buffer size of 1 leaves buffering to the 256 KiB
                // chunks.
                using (var fs = new FileStream(PathGuard.Long(tmp), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1))
                {
                created = true;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    if (crcWant != null || crcOk != null) crc = Crc32.Update(crc, buf, 0, n);
                    // Example: expected 1000 with chunks of 600 and 500: the second chunk would
                    // make 1100, so writing stops before it.
                    if (expected >= 0 && wrote + n > expected) throw new InvalidDataException("압축에 적힌 크기보다 내용이 큽니다(손상 또는 조작)");
                    fs.Write(buf, 0, n); wrote += n; Interlocked.Add(ref j.Prog.Done, n);
                    j.Ct.ThrowIfCancellationRequested();
                }
                // Keeps the file length equal to the bytes actually written.
                if (fs.Length != wrote) fs.SetLength(wrote);
                // Checked before the time is set and before any swap, so a bad CRC never replaces
                // an existing file.
                if (crcWant != null && crc != crcWant.Value || crcOk != null && !crcOk(crc)) throw new InvalidDataException("CRC가 맞지 않습니다(파일 손상 또는 틀린 암호)");
                // MinValue means no usable time, and the file keeps the time it got when written.
                if (mtimeUtc > DateTime.MinValue) Native.SetWriteTime(fs, mtimeUtc);
                }
                if (replace) ReplaceInto(PathGuard.Long(tmp), PathGuard.Long(full));
                // Failures to write the zone mark are ignored.
                if (j.Zone != null) { try { Native.WriteZone(full, j.Zone); } catch (IOException) { } }
                // Only after this point is the file kept; before it, the finally block deletes
                // whatever was created, temp file or direct target alike.
                moved = true;
            }
            finally
            {
                if (!moved && created) { try { File.Delete(PathGuard.Long(tmp)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
            // Progress counts every write, including rewrites.
            Interlocked.Increment(ref j.Prog.Files);
            lock (j.Lock)
            {
                // 같은 자리에 다시 쓴 것은 파일 수에 한 번만 센다.
                if (j.WrittenExact.Add(full)) j.Result.Files++;
                j.Result.Bytes += wrote;
                // WrittenExact compares ordinally and Written without case, so only a rewrite with
                // the same spelling is counted once.
                j.Written.Add(full);
            }
        }

        /// <summary>
        /// Records 'name — reason' under the lock because ZIP workers call this in parallel.
        /// </summary>
        static void Fail(Job j, string name, string why)
        {
            lock (j.Lock) j.Result.Failed.Add(name + " — " + why);
        }

        static void SkipUnsafe(Job j, string name)
        {
            var r = j.Result;
            // The first 200 rejected names get their own warning, the 201st adds one summary
            // warning, and later ones only raise the skipped count.
            r.Skipped++;
            int before = j.UnsafeSkips++;
            if (before == 200)
            {
                r.Warnings.Add("그 밖에도 위험한 경로라 건너뛴 항목이 더 있어요(건너뜀 수에 들어 있음)");
                return;
            }
            if (j.UnsafeSkips > 200) return;
            // A name over 300 characters is cut to its first 120 and last 60 characters plus its
            // length.
            if (name.Length > 300)
                name = name.Substring(0, 120) + " … " + name.Substring(name.Length - 60) + " (" + name.Length + "자)";
            r.Warnings.Add("위험한 경로라 건너뜀: " + name);
        }

        static void MakeDir(Job j, string rel)
        {
            // Creates each folder under OutDir at most once per job.
            string full = PathGuard.Combine(j.OutDir, rel);
            lock (j.Lock) if (j.MadeDirs.Contains(full)) return;
            // Checking a child of full makes ThroughLink test full itself as well as its parents.
            if (j.ThroughLink(Path.Combine(full, "_")))
                throw new IOException("대상 폴더 안의 연결(정션·링크)을 거쳐 쓰지 않음: " + rel);
            // Adding under the lock a second time keeps two threads from both creating the same
            // folder.
            lock (j.Lock) if (!j.MadeDirs.Add(full)) return;
            string parent = Path.GetDirectoryName(full);
            bool parentMade;
            lock (j.Lock) parentMade = parent != null && (j.MadeDirs.Contains(parent) || string.Equals(parent, j.OutDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            // When the parent is known to exist, Native.CreateDir is tried first; otherwise, or
            // when it returns false, Directory.CreateDirectory creates the whole path.
            if (parentMade && Native.CreateDir(PathGuard.ForceLong(full))) return;
            Directory.CreateDirectory(PathGuard.Long(full));
        }

        static List<KeyValuePair<string, ZipEntry>> ResolveConflicts(Job j, List<KeyValuePair<string, ZipEntry>> plan)
        {
            // Settles each planned target in order; taken starts with every planned full path and
            // gains each name chosen, so a renamed file cannot land on another entry's target.
            var result = new List<KeyValuePair<string, ZipEntry>>(plan.Count);
            var taken = new HashSet<string>(plan.Select(p => PathGuard.Combine(j.OutDir, p.Key)), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in plan)
            {
                try
                {
                    var rel = ResolveOne(j, kv.Key, taken);
                    if (rel != null)
                    {
                        result.Add(new KeyValuePair<string, ZipEntry>(rel, kv.Value));
                        taken.Add(PathGuard.Combine(j.OutDir, rel));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Fail(j, kv.Key, e.Message); }
            }
            return result;
        }

        static string ResolveOne(Job j, string rel, ISet<string> avoid = null)
        {
            // Returns the relative target to use, a renamed one, or null to skip; avoid lists full
            // paths that must not be chosen.
            string full = PathGuard.Combine(j.OutDir, rel);
            string fullL = PathGuard.Long(full);
            // 이번 작업에서 이미 쓴 자리면 그대로 덮는다.
            if (j.Written.Contains(full)) return rel;
            // A folder made in this job under the file's name forces a numbered name.
            bool isDir; lock (j.Lock) isDir = j.MadeDirs.Contains(full);
            if (isDir)
            {
                var alt = UniquePath(full, avoid);
                lock (j.Lock) j.Result.Warnings.Add("같은 이름의 폴더가 있어 따로 풀었음: " + rel + " → " + Path.GetFileName(alt));
                // Turns the chosen full path back into a path relative to OutDir.
                return alt.Substring(j.OutDir.TrimEnd('\\').Length + 1);
            }
            // Exists reads each folder's listing once and caches it.
            if (!j.Exists(full)) return rel;

            // Ask with 'apply to all' sets the job's policy so later clashes are not asked again;
            // without a UI, Ask becomes Skip.
            ConflictAction a = j.Policy;
            if (a == ConflictAction.Ask)
            {
                if (j.Ui == null) a = ConflictAction.Skip;
                else { a = j.Ui.AskConflict(full, out bool all); if (all) j.Policy = a; }
            }
            if (a == ConflictAction.Skip) { j.Result.Skipped++; return null; }
            // An existing folder cannot be overwritten by a file, so it gets a numbered name even
            // under Overwrite.
            if (a == ConflictAction.Rename || Directory.Exists(fullL))
            {
                var alt = UniquePath(full, avoid);
                return alt.Substring(j.OutDir.TrimEnd('\\').Length + 1);
            }
            // Overwrite marks the path so WriteOut writes a temp file and swaps it in.
            lock (j.Lock) j.Replace.Add(full);
            return rel;
        }

        /// <summary>알집·이지 자료를 우리 엔진으로 푸는 길.</summary>
        static void RunAe(Job j, AeArchive ar)
        {
            // Extracts entries in listed order from one data stream; for solid archives one
            // decompressed stream spans all entries and is cut into slices per entry.
            var r = j.Result;
            r.Engine = "보따리 " + ar.Kind + " 엔진";
            r.Warnings.AddRange(ar.Warnings);
            j.Prog.Total = SatSum(ar.Entries.Where(e => !e.IsDir).Select(e => e.Size));

            // The probe uses an encrypted file entry with data blocks and reads one byte to test
            // the password before anything is written.
            var enc = ar.Entries.FirstOrDefault(e => e.Enc != 0 && !e.IsDir && e.Blocks.Count > 0);
            if (enc != null)
            {
                if (j.Password == null) throw new WrongPasswordException();
                using (var src = AlzEgg.OpenData(ar))
                using (var probe = AlzEgg.OpenEntry(src, ar, enc, j.Password))
                    probe.ReadByte();
            }

            using (var data = AlzEgg.OpenData(ar))
            {
                // For non-solid archives each entry is opened separately from the shared data
                // stream.
                var solid = ar.Solid ? AlzEgg.OpenSolid(data, ar) : null;
                try
                {
                    foreach (var e in ar.Entries)
                    {
                        j.Ct.ThrowIfCancellationRequested();
                        string name = e.Name;
                        string rel = PathGuard.ToSafeRelative(name);
                        long size = e.IsDir ? 0 : e.Size;
                        j.Prog.Current = name;
                        // Each slice is exactly the entry's size, 0 for folders.
                        var limited = solid != null ? new LimitedStream(solid, size) : null;
                        try
                        {
                            // An empty name fails, a name that is only a root is ignored, and a
                            // name ToSafeRelative rejects is skipped with a warning.
                            if (string.IsNullOrEmpty(name)) Fail(j, "(이름 없는 항목)", "이름을 읽지 못했어요");
                            else if (rel == null && PathGuard.IsRootOnly(name)) { }
                            else if (rel == null) SkipUnsafe(j, name);
                            else if (e.IsDir) { if (!j.Options.TestOnly) EnsureDir(j, rel); r.Dirs++; }
                            else
                            {
                                // Test mode skips placement and uses the relative name from
                                // ToSafeRelative.
                                string outRel = j.Options.TestOnly ? rel : Place(j, name, rel, false);
                                if (outRel != null)
                                {
                                    try
                                    {
                                        // Disposing a slice leaves the solid stream open, because
                                        // LimitedStream does not close its base.
                                        using (var s = limited ?? AlzEgg.OpenEntry(data, ar, e, j.Password))
                                            WriteOut(j, s, outRel, size, null, e.MTimeUtc);
                                        if (!j.Options.TestOnly) Remember(j, name, name, rel, outRel);
                                    }
                                    catch (WrongPasswordException) { Fail(j, name, "암호가 맞지 않습니다"); }
                                    catch (UnsupportedArchiveException x) { Fail(j, name, x.Message); }
                                    catch (InvalidDataException x)
                                    {
                                        // 솔리드 자료는 한 곳이 망가지면 뒤를 이어 풀 수 없다.
                                        if (solid != null) throw;
                                        Fail(j, name, x.Message);
                                    }
                                    catch (IOException x) { Fail(j, name, x.Message); }
                                    catch (UnauthorizedAccessException x) { Fail(j, name, x.Message); }
                                }
                            }
                        }
                        catch (IOException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (UnauthorizedAccessException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (ArgumentException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        // Draining after every entry, including skipped and failed ones, leaves
                        // the solid stream at the next entry's first byte.
                        limited?.Drain();
                    }
                }
                finally { solid?.Dispose(); }
            }
        }

        /// <summary>
        /// tar.exe in the Windows system folder; UseTar checks that it exists.
        /// </summary>
        static readonly string TarExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
        /// <summary>
        /// Decrypts RAR on a background thread and feeds the plain stream to RunLib through
        /// OpenSource, then checks the producer's error and the per-entry password results.
        /// </summary>
        static void RunRarCrypt(Job j)
        {
            if (j.Password == null) throw new WrongPasswordException();

            // 암호를 푼 RAR 자료를 파이프로 libarchive 에 넘긴다. 열 때마다 새로 만든다.
            var producers = new List<RarProducer>();
            // Each Open call in RunLib invokes this and starts a new producer, so every libarchive
            // pass reads a freshly decrypted stream; j.Rar always points at the newest producer's
            // info.
            j.OpenSource = () =>
            {
                var p = new RarProducer(j.Archive, j.Password, j.Ct);
                producers.Add(p);
                j.Rar = p.Info;
                return p.Pipe;
            };
            // Filled by RunLib: encrypted entries tried and those that passed their check.
            j.RarTried = j.RarOk = 0;
            Exception failure;
            try
            {
                failure = null;
                try { RunLib(j); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failure = ex; }

                // Only the newest producer is drained and checked; all of them are closed in
                // finally.
                var last = producers.Count > 0 ? producers[producers.Count - 1] : null;
                if (last != null)
                {
                    // On success the rest of the pipe is read so the producer runs to its end and
                    // reports late errors; on failure the pipe is closed to stop it.
                    if (failure == null) { try { last.Pipe.CopyTo(Stream.Null); } catch (IOException) { } }
                    else last.Pipe.Dispose();
                    last.Join();
                    j.Ct.ThrowIfCancellationRequested();
                    // Producer errors take precedence over RunLib's failure and are mapped to the
                    // extractor's exception types.
                    if (last.Error is WrongPasswordException) throw new WrongPasswordException();
                    if (last.Error != null && last.Error is not OperationCanceledException)
                    {
                        if (last.Error is UnsupportedArchiveException) throw new UnsupportedArchiveException(last.Error.Message);
                        throw new InvalidDataException(last.Error.Message, last.Error);
                    }
                }
                // Rethrows RunLib's failure with its original stack trace.
                if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                var rar = j.Rar;
                if (rar != null)
                {
                    // Locked because the producer thread also writes this info.
                    lock (rar)
                    {
                        j.Result.Warnings.AddRange(rar.Warnings);
                        foreach (var b in rar.BadPassword) Fail(j, b, "암호가 맞지 않습니다");
                    }
                }
                j.Result.Engine = "보따리 RAR 암호 풀기 + " + j.Result.Engine;
                // 암호 항목을 하나도 맞게 풀지 못했으면 암호가 틀린 것으로 본다.
                if (j.RarTried > 0 && j.RarOk == 0) throw new WrongPasswordException();
            }
            finally
            {
                // Disposes the libarchive sources, then closes each pipe and waits for its thread,
                // then clears the job hooks so a later Open reads the files directly.
                foreach (var s in j.Sources) s.Dispose();
                j.Sources.Clear();
                foreach (var p in producers) { p.Pipe.Dispose(); p.Join(); }
                j.OpenSource = null;
                j.Rar = null;
            }
        }

        /// <summary>RAR4 자료를 우리 엔진으로 푸는 길(솔리드·암호 포함).</summary>
        static void RunRar4(Job j, bool encrypted)
        {
            // Reads RAR4 entries in order, unpacking UnpVer 29 and 36 itself and reading entries
            // with method 0x30 directly; for encrypted archives the input is the producer's
            // decrypted pipe.
            var r = j.Result;
            r.Engine = encrypted ? "보따리 RAR 암호 풀기 + 보따리 RAR4 엔진" : "보따리 RAR4 엔진";
            if (encrypted && j.Password == null) throw new WrongPasswordException();
            var producer = encrypted ? new RarProducer(j.Archive, j.Password, j.Ct) : null;
            Stream src = producer != null ? producer.Pipe : OpenArchive(j);
            // The progress total is the archive's byte length.
            j.Prog.Total = j.Volumes != null ? j.Volumes.Sum(v => v.Length) : new FileInfo(j.Archive).Length;
            var unpack = new Rar29Unpack();
            // Becomes true once an encrypted entry has been extracted and checked; until then any
            // failure on an encrypted entry counts as a wrong password.
            bool passwordOk = false;
            Exception failure = null;
            try
            {
                try
                {
                    var reader = new Rar4Reader(src);
                    Rar4Entry e;
                    bool broken = false;
                    string brokenWhy = null;
                    while ((e = reader.Next()) != null)
                    {
                        j.Ct.ThrowIfCancellationRequested();
                        string name = e.Name;
                        j.Prog.Current = name;
                        // The producer thread reports encrypted entry indexes, so IsRarEncEntry
                        // reads them under a lock.
                        bool enc = producer != null && IsRarEncEntry(producer, e.Index);
                        string rel = PathGuard.ToSafeRelative(name);
                        // Entries with method 0x30 are read without the unpacker.
                        bool packed = !e.IsDir && e.Method != 0x30;
                        bool known = e.UnpVer == 29 || e.UnpVer == 36;
                        // A non-solid entry starts a new chain and clears any earlier break.
                        if (!e.Solid) { broken = false; brokenWhy = null; }

                        LimitedStream data = null;
                        string openError = null;
                        // Data is prepared only for files read directly, or packed with a known
                        // version while the solid chain is unbroken.
                        if (!e.IsDir && (!packed || known && !broken))
                        {
                            if (!packed) data = new LimitedStream(reader.OpenData(), e.UnpSize);
                            else
                            {
                                try
                                {
                                    // One unpacker is reused for every entry, and StartFile
                                    // receives e.Solid for each.
                                    unpack.StartFile(reader.OpenData(), e.UnpSize, e.Solid);
                                    data = new LimitedStream(new Rar29Stream(unpack), e.UnpSize);
                                }
                                catch (OperationCanceledException) { throw; }
                                catch (Exception x)
                                {
                                    // An error opening an encrypted entry before any success is
                                    // taken as a wrong password.
                                    if (enc && !passwordOk) throw new WrongPasswordException();
                                    openError = x.Message;
                                    broken = true;
                                    brokenWhy = x.Message;
                                }
                            }
                        }
                        try
                        {
                            if (string.IsNullOrEmpty(name)) Fail(j, "(이름 없는 항목)", "이름을 읽지 못했어요");
                            else if (rel == null && PathGuard.IsRootOnly(name)) { }
                            else if (rel == null) SkipUnsafe(j, name);
                            else if (e.IsLink) { r.Warnings.Add("바로 가기(심볼릭 링크)는 만들지 않음: " + name); r.Skipped++; }
                            else if (e.IsDir) { if (!j.Options.TestOnly) EnsureDir(j, rel); r.Dirs++; }
                            else if (data == null && openError != null) Fail(j, name, openError);
                            else if (data == null)
                                Fail(j, name, !known
                                    ? "RAR " + e.UnpVer / 10 + "." + e.UnpVer % 10 + " 압축 방식은 아직 풀지 못합니다"
                                    : "앞 파일이 망가져 솔리드 RAR 의 이 파일을 풀 수 없습니다" + (brokenWhy != null ? "(" + brokenWhy + ")" : ""));
                            else
                            {
                                string outRel = j.Options.TestOnly ? rel : Place(j, name, rel, false);
                                if (outRel != null)
                                {
                                    try
                                    {
                                        var entry = e;
                                        // The CRC is checked through a predicate against the
                                        // entry's stored CRC.
                                        WriteOut(j, data, outRel, e.UnpSize, null, e.MTimeUtc, crc => crc == entry.Crc);
                                        if (!j.Options.TestOnly) Remember(j, name, name, rel, outRel);
                                        if (enc) passwordOk = true;
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch (Exception x)
                                    {
                                        if (enc && !passwordOk && !(x is UnsupportedArchiveException)) throw new WrongPasswordException();
                                        Fail(j, name, x.Message);
                                    }
                                }
                            }
                        }
                        catch (IOException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (UnauthorizedAccessException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (ArgumentException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        // Draining moves the reader past the rest of the entry; a failure here
                        // marks the solid chain broken for the solid entries that follow.
                        if (data != null)
                        {
                            try { data.Drain(); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception x)
                            {
                                if (enc && !passwordOk) throw new WrongPasswordException();
                                if (packed) { broken = true; brokenWhy = x.Message; }
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    if (x is OperationCanceledException) throw;
                    // Errors outside a single entry stop the loop and are rethrown after cleanup
                    // and after the producer's error is checked.
                    failure = x;
                }
            }
            finally
            {
                // Cleanup order: unpacker, source stream, then the pipe and the producer thread.
                unpack.Dispose();
                src.Dispose();
                if (producer != null) { producer.Pipe.Dispose(); producer.Join(); }
            }
            if (producer != null)
            {
                j.Ct.ThrowIfCancellationRequested();
                // A producer error outranks the loop's own failure.
                if (producer.Error is WrongPasswordException) throw new WrongPasswordException();
                if (producer.Error != null && producer.Error is not OperationCanceledException)
                {
                    if (producer.Error is UnsupportedArchiveException) throw new UnsupportedArchiveException(producer.Error.Message);
                    throw new InvalidDataException(producer.Error.Message, producer.Error);
                }
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Locked because the producer thread adds to this set while entries are read.
        /// </summary>
        static bool IsRarEncEntry(RarProducer p, int index)
        {
            lock (p.Info) return p.Info.EncryptedEntries.Contains(index);
        }

        /// <summary>7z 자료를 우리 엔진으로 푸는 길.</summary>
        static void RunSevenZ(Job j)
        {
            // Entries are read in order; each entry with data belongs to a folder stream, opened
            // when the folder changes and cut into slices by entry size.
            var r = j.Result;
            r.Engine = "보따리 7Z 엔진";
            using (var src = OpenArchive(j))
            {
                var sz = SevenZip.Open(src, j.Password, false);
                j.Prog.Total = SatSum(sz.Entries.Where(e => e.HasStream).Select(e => e.Size));
                // When no folder is encrypted the password plays no part.
                bool passwordOk = !sz.Folders.Any(f => f.Encrypted);
                if (!passwordOk && j.Password == null) throw new WrongPasswordException();

                int folder = -1;
                Stream folderStream = null;
                string folderError = null;
                try
                {
                    foreach (var e in sz.Entries)
                    {
                        j.Ct.ThrowIfCancellationRequested();
                        string name = e.Name;
                        j.Prog.Current = name;
                        bool enc = e.HasStream && sz.Folders[e.Folder].Encrypted;
                        // Moving to another folder disposes the previous stream and clears its
                        // error.
                        if (e.HasStream && e.Folder != folder)
                        {
                            folderStream?.Dispose();
                            folderStream = null;
                            folderError = null;
                            folder = e.Folder;
                            try { folderStream = SevenZip.OpenFolder(src, sz, folder, j.Password); }
                            catch (UnsupportedArchiveException x) { folderError = x.Message; }
                            catch (InvalidDataException x)
                            {
                                // A decode failure opening an encrypted folder before any success
                                // means a wrong password.
                                if (enc && !passwordOk) throw new WrongPasswordException();
                                folderError = x.Message;
                            }
                        }
                        // No slice when the folder failed to open or broke during an earlier
                        // drain; such entries fail with the folder's message.
                        var data = e.HasStream && folderStream != null && folderError == null ? new LimitedStream(folderStream, e.Size) : null;
                        string rel = PathGuard.ToSafeRelative(name);
                        try
                        {
                            // Anti entries are only counted as skipped.
                            if (string.IsNullOrEmpty(name)) Fail(j, "(이름 없는 항목)", "이름을 읽지 못했어요");
                            else if (e.IsAnti) r.Skipped++;
                            else if (rel == null && PathGuard.IsRootOnly(name)) { }
                            else if (rel == null) SkipUnsafe(j, name);
                            else if (e.IsLink) { r.Warnings.Add("바로 가기(심볼릭 링크)는 만들지 않음: " + name); r.Skipped++; }
                            else if (e.IsDir) { if (!j.Options.TestOnly) EnsureDir(j, rel); r.Dirs++; }
                            else if (e.HasStream && data == null) Fail(j, name, folderError ?? "7z 자료를 풀지 못했습니다");
                            else
                            {
                                string outRel = j.Options.TestOnly ? rel : Place(j, name, rel, false);
                                if (outRel != null)
                                {
                                    try
                                    {
                                        // Entries without a stream are written as empty files.
                                        using (Stream s = data ?? (Stream)new MemoryStream(new byte[0]))
                                            WriteOut(j, s, outRel, e.Size, e.Crc, e.MTimeUtc);
                                        if (!j.Options.TestOnly) Remember(j, name, name, rel, outRel);
                                        if (enc) passwordOk = true;
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch (Exception x)
                                    {
                                        // Wrong-password rule for an encrypted entry before any
                                        // success: any error counts except an unsupported method
                                        // or an IOException other than EndOfStreamException.
                                        if (enc && !passwordOk && !(x is UnsupportedArchiveException)
                                            && (!(x is IOException) || x is EndOfStreamException))
                                            throw new WrongPasswordException();
                                        Fail(j, name, x.Message);
                                    }
                                }
                            }
                        }
                        catch (IOException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (UnauthorizedAccessException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        catch (ArgumentException x) { Fail(j, name ?? "(이름 없는 항목)", x.Message); }
                        if (data != null)
                        {
                            try { data.Drain(); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception x)
                            {
                                if (enc && !passwordOk) throw new WrongPasswordException();
                                // A drain failure sets the folder's error, so every later entry in
                                // this folder fails.
                                folderError = x.Message;
                            }
                        }
                    }
                }
                finally { folderStream?.Dispose(); }
            }
        }

        sealed class RarProducer
        {
            /// <summary>
            /// A 4 MiB pipe between the decrypting thread and the reader.
            /// </summary>
            public readonly BlockingPipe Pipe = new(4 * 1024 * 1024);
            public readonly RarPlain Info = new();
            public Exception Error;
            readonly Thread _t;
            public RarProducer(string path, string password, CancellationToken ct)
            {
                // The background thread runs Transcode, stores any error and completes the pipe
                // with it, so the reader sees either the end or the error.
                _t = new Thread(() =>
                {
                    Exception err = null;
                    try { RarCrypt.Transcode(path, password, Pipe, Info, ct); }
                    catch (Exception e) { err = e; }
                    Error = err;
                    Pipe.Complete(err);
                }) { IsBackground = true, Name = "보따리 RAR 암호 풀기" };
                _t.Start();
            }
            public void Join() => _t.Join();
        }

        /// <summary>
        /// 바닥 스트림에서 정해진 길이만큼만 읽는다. 솔리드 자료에서 한 항목의 몫을 떼어 낼 때 쓴다.
        /// </summary>
        sealed class LimitedStream : Stream
        {
            readonly Stream _s;
            long _left;
            readonly byte[] _skip = new byte[64 * 1024];
            public LimitedStream(Stream s, long length) { _s = s; _left = length; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Once the slice is used up, reads return 0 without touching the base stream.
                if (_left <= 0) return 0;
                // Example: with 100 bytes left, a 64 KiB request reads at most 100.
                var n = _s.Read(buffer, offset, (int)Math.Min(count, _left));
                // The base stream ending before the slice does is corruption, not end of data.
                if (n <= 0) throw new InvalidDataException("솔리드 압축 내용이 중간에 끝났습니다(손상).");
                _left -= n;
                return n;
            }
            /// <summary>
            /// Reads and discards the rest of the slice into a private 64 KiB scratch buffer.
            /// </summary>
            public void Drain() { while (_left > 0) Read(_skip, 0, _skip.Length); }
            protected override void Dispose(bool disposing) { /* 바닥 스트림은 닫지 않는다 */ }
            public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>
        /// libarchive 로 푸는 길(ZIP 말고 보따리가 맡지 않는 형식 모두).
        /// </summary>
        static void RunLib(Job j)
        {
            // Needs archiveint.dll on the system.
            if (!LibArchive.Available())
                throw new UnsupportedArchiveException("이 Windows에는 libarchive(archiveint.dll)가 없어 ZIP 말고는 풀 수 없습니다.");

            var r = j.Result;
            // Progress counts compressed archive bytes; when a name scan runs first the total is
            // doubled and the scan takes the first half.
            long arcLen = j.Volumes != null ? j.Volumes.Sum(v => v.Length) : new FileInfo(j.Archive).Length;
            j.Prog.Total = arcLen;
            bool raw = false;
            TarNames scan = null;
            IntPtr arc = IntPtr.Zero;
            IntPtr entry;
            int rc;
            try
            {
                long baseDone = 0;   // 이름을 먼저 한 번 훑었으면 진행률의 앞 절반은 이미 지났다
                // A scan saved by the tar fast path is reused, with names read raw or as
                // ISO-8859-1 so TarNames.Decode can rebuild the original bytes.
                if (j.TarScan != null)
                {
                    scan = j.TarScan;
                    arc = scan.AllRaw ? Open(j, false, null, true) : Open(j, false, "ISO-8859-1");
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
                else
                {
                    // First open uses UTF-8 names.
                    try { arc = Open(j, false, "UTF-8"); }
                    catch (UnsupportedArchiveException e) when (e.Message.IndexOf("Unrecognized archive format", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // 묶음 형식이 아니면 gz·bz2 같은 한 겹 압축으로 본다.
                        arc = OpenRaw(j);
                        raw = true;
                    }
                    // rc 1 means there are no entries.
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                    // A ZIP whose name charset is not yet known has every name tried as UTF-8,
                    // then is reopened; Open reads the chosen j.ZipCharset.
                    if (!raw && rc != 1 && j.ZipCharset == null && (LibArchive.archive_format(arc) & 0xFF0000) == 0x50000)
                    {
                        // ZIP 이름이 UTF-8 인지 한 번 훑어 보고 그 문자 집합으로 다시 연다.
                        j.Prog.Total = arcLen * 2;
                        j.ZipCharset = ZipNamesUtf8(j, arc, rc, entry, arcLen) ? "UTF-8" : "CP949";
                        LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                        arc = Open(j, false, null);
                        rc = LibArchive.archive_read_next_header(arc, out entry);
                        baseDone = arcLen;
                    }
                    else if (!raw && (LibArchive.archive_format(arc) & 0xFF0000) == 0x10000)
                    {
                        // For the format family 0x10000, names are scanned raw and the archive is
                        // opened once more with raw names for extraction.
                        LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                        arc = Open(j, false, null, true);
                        rc = LibArchive.archive_read_next_header(arc, out entry);
                        scan = ScanTar(j, arc, rc, entry, arcLen, true, true);
                        LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                        arc = Open(j, false, null, true);
                        rc = LibArchive.archive_read_next_header(arc, out entry);
                    }
                    else if (!raw && (LibArchive.archive_format(arc) & 0xFF0000) == 0x30000)
                    {
                        // In the tar family, rc 1 means no entries at all.
                        if (rc == 1)
                        {
                            // 항목이 없는 tar 로 읽혔어도 내용이 0 바이트뿐이 아니면 한 겹 압축으로 다시 본다.
                            if (LibArchive.archive_filter_count(arc) > 1 && !AllZero(j))
                            {
                                // Reopened as one compressed stream only when a decompression
                                // filter is present and its output holds a non-zero byte.
                                LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                                arc = OpenRaw(j); raw = true;
                                rc = LibArchive.archive_read_next_header(arc, out entry);
                            }
                        }
                        else
                        {
                            // A tar with entries is scanned once for charset and clashes, then
                            // reopened with ISO-8859-1 names for decoding.
                            j.Prog.Total = arcLen * 2;
                            scan = ScanTar(j, arc, rc, entry, arcLen, true, false);
                            LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                            arc = Open(j, false, "ISO-8859-1");
                            rc = LibArchive.archive_read_next_header(arc, out entry);
                        }
                    }
                }
                // After any scan pass, half of the progress is done.
                if (scan != null)
                {
                    j.Prog.Total = arcLen * 2;
                    baseDone = arcLen;
                    j.Prog.Done = arcLen;
                }
                // The ZIP pairing list is dropped if libarchive did not read the file as ZIP.
                if (j.ZipOrder != null && (raw || (LibArchive.archive_format(arc) & 0xFF0000) != 0x50000))
                    j.ZipOrder = null;
                r.Engine = "Windows libarchive (" + LibArchive.FormatName(arc) + ")";

                // Header retry guard: reading stops as stalled after more than 100000 retries or
                // when the filter byte count stops advancing.
                int headerRetry = 0;
                long lastBytes = -1;
                int idx = 0;
                for (;;)
                {
                    // rc 1 ends the loop, -10 is an unreadable header that is skipped, below -20
                    // is fatal, and -20 adds a warning while the entry is still processed.
                    if (rc == 1) break;
                    if (rc == -10)
                    {
                        // 머리를 못 읽으면 건너뛰되, 더 나아가지 못하면 멈춘다.
                        j.Ct.ThrowIfCancellationRequested();
                        long bytes = LibArchive.archive_filter_bytes(arc, 0);
                        if (++headerRetry > 100000 || bytes <= lastBytes) ThrowLib(arc);
                        lastBytes = bytes;
                        r.Warnings.Add("머리를 읽지 못해 건너뜀: " + LibArchive.Error(arc));
                        rc = LibArchive.archive_read_next_header(arc, out entry);
                        continue;
                    }
                    headerRetry = 0;
                    if (rc < -20) ThrowLib(arc);
                    if (rc == -20) r.Warnings.Add(LibArchive.Error(arc));

                    j.Ct.ThrowIfCancellationRequested();
                    string name = raw ? j.BaseName : LibArchive.EntryName(entry);   // gz·bz2 등은 이름이 없어 압축 파일 이름을 쓴다
                    string hardlink = raw ? null : LibArchive.HardlinkName(entry);
                    string rawName = name, rawLink = hardlink;
                    bool explicitUtf8 = false;
                    if (scan != null)
                    {
                        // Name and link target are decoded from the scan's records for this entry
                        // index.
                        name = scan.Decode(idx, 0, name, out explicitUtf8);
                        hardlink = scan.Decode(idx, 1, hardlink, out _);
                    }
                    ZipEntry zmatch = null;
                    // Pairs the entry with the central list to take its decoded name and damage
                    // mark.
                    if (scan == null && j.ZipOrder != null) name = MapZipName(j, name, out zmatch);
                    idx++;
                    // Zero-based entry index, used as the key into the RAR decryption maps.
                    int entryIdx = idx - 1;
                    // 0x4000 is handled as a folder and 0xA000 as a symbolic link below.
                    uint type = LibArchive.archive_entry_filetype(entry) & 0xF000;
                    string rel = PathGuard.ToSafeRelative(name);
                    j.Prog.Current = name;
                    try
                    {
                        // Each branch that does not read the data skips it, so the next header can
                        // be read.
                        if (zmatch != null && zmatch.Damage != null)
                        {
                            Fail(j, name ?? "(이름 없는 항목)", zmatch.Damage);
                            LibArchive.archive_read_data_skip(arc);
                        }
                        else if (string.IsNullOrEmpty(name)) { Fail(j, "(이름 없는 항목)", "이름을 읽지 못했어요"); LibArchive.archive_read_data_skip(arc); }
                        else if (rel == null && PathGuard.IsRootOnly(name)) { LibArchive.archive_read_data_skip(arc); }
                        else if (rel == null) { SkipUnsafe(j, name); LibArchive.archive_read_data_skip(arc); }
                        else if (type == 0x4000) { if (!j.Options.TestOnly) EnsureDir(j, rel); r.Dirs++; }
                        else if (type == 0xA000) { r.Warnings.Add("바로 가기(심볼릭 링크)는 만들지 않음: " + name); r.Skipped++; LibArchive.archive_read_data_skip(arc); }
                        else if (hardlink != null && LibArchive.archive_entry_size(entry) == 0)
                        {
                            // A hard link without data becomes an independent copy of its target,
                            // which must have been extracted earlier; in test mode nothing is
                            // done.
                            var hlRel = PathGuard.ToSafeRelative(hardlink);
                            if (hlRel == null) { r.Warnings.Add("위험한 경로를 가리키는 하드 링크라 건너뜀: " + name + " → " + hardlink); r.Skipped++; }
                            else if (!j.Options.TestOnly)
                            {
                                var outRel = Place(j, name, rel, explicitUtf8);
                                if (outRel != null) MakeHardLinkCopy(j, new HardLink { Name = name, RawName = rawName, Rel = rel, OutRel = outRel, Target = hardlink, TargetRaw = rawLink, TargetRel = hlRel, MTime = MTime(entry) });
                            }
                        }
                        else
                        {
                            // An encrypted entry without a password raises WrongPasswordException.
                            if (LibArchive.archive_entry_is_encrypted(entry) != 0 && j.Password == null)
                                throw new WrongPasswordException();
                            string outRel = j.Options.TestOnly ? rel : Place(j, name, rel, explicitUtf8);
                            if (outRel == null) { LibArchive.archive_read_data_skip(arc); }
                            else try
                            {
                                // For decrypted RAR the producer may supply a CRC check for this
                                // entry index and mark it encrypted; the counts feed the
                                // wrong-password decision in RunRarCrypt.
                                Func<uint, bool> crcOk = null; bool enc = false;
                                RarPlain rp = j.Rar;
                                if (rp != null) lock (rp) { enc = rp.EncryptedEntries.Contains(entryIdx); rp.CrcChecks.TryGetValue(entryIdx, out crcOk); }
                                if (enc) j.RarTried++;
                                // The data stream reports progress offset by baseDone, the first
                                // half when a scan ran.
                                using (var data = new LibArchiveDataStream(arc, j.Prog, arcLen, baseDone))
                                {
                                    // Size is passed as -1, so no size limit applies; a data error
                                    // is turned into the archive's own error message.
                                    try { WriteOut(j, data, outRel, -1, null, MTime(entry), crcOk); }
                                    catch (LibArchiveDataException) { ThrowLib(arc); }
                                }
                                if (enc) j.RarOk++;
                                if (!j.Options.TestOnly)
                                {
                                    Remember(j, name, rawName, rel, outRel);
                                    // 하드 링크가 자료를 실어 온 경우, 먼저 빈 채로 풀린 원본을 채운다.
                                    if (hardlink != null) FillLinkSource(j, hardlink, rawLink, outRel);
                                }
                            }
                            catch (InvalidDataException e) { Fail(j, name, e.Message); }
                            catch (IOException e) { Fail(j, name, e.Message); }
                            catch (UnauthorizedAccessException e) { Fail(j, name, e.Message); }
                        }
                    }
                    catch (IOException e) { Fail(j, name, e.Message); LibArchive.archive_read_data_skip(arc); }
                    catch (UnauthorizedAccessException e) { Fail(j, name, e.Message); LibArchive.archive_read_data_skip(arc); }
                    catch (ArgumentException e) { Fail(j, name, e.Message); LibArchive.archive_read_data_skip(arc); }
                    catch (NotSupportedException e) { Fail(j, name, e.Message); LibArchive.archive_read_data_skip(arc); }
                    // Next header; entries whose data was not read were skipped above.
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
                // 목록에 있는 손상 항목 중 짝을 찾지 못한 것을 드러낸다.
                if (j.ZipOrder != null)
                    foreach (var e in j.ZipOrder)
                        if (e.Damage != null && !j.ZipMatched.Contains(e))
                            Fail(j, e.Name, e.Damage);
            }
            finally { if (arc != IntPtr.Zero) LibArchive.archive_read_free(arc); }
        }

        /// <summary>
        /// 하드 링크 항목이 자료를 실어 온 경우, 먼저 빈 채로 풀린 원본(과 그 사본)을 이 자료로 채운다.
        /// </summary>
        static void FillLinkSource(Job j, string link, string rawLink, string outRel)
        {
            // Finds the file extracted for link by normalised name, then raw name, then relative
            // path; with no match there is nothing to fill.
            string src;
            if (!j.Extracted.TryGetValue(LinkKey(link), out src)
                && (rawLink == null || !j.ExtractedRaw.TryGetValue(LinkKey(rawLink), out src))
                && (PathGuard.ToSafeRelative(link) is not { } safeLink || !j.ExtractedRel.TryGetValue(safeLink, out src)))
                return;
            string dstFull = PathGuard.Combine(j.OutDir, outRel);
            // The link's own output supplies the data, so it is never refilled.
            if (string.Equals(src, dstFull, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var targets = new List<string> { src };
                // The source and every copy made earlier by MakeHardLinkCopy are candidates.
                if (j.LinkCopies.TryGetValue(src, out var made)) targets.AddRange(made);
                foreach (var target in targets)
                {
                    if (string.Equals(target, dstFull, StringComparison.OrdinalIgnoreCase)) continue;
                    // 이미 내용이 있는 것은 건드리지 않는다.
                    if (new FileInfo(PathGuard.Long(target)).Length != 0) continue;
                    if (j.ThroughLink(target)) continue;
                    // Each target is rewritten from the link's output through WriteOut; the target
                    // is already in Written, so WriteOut writes a temp file and swaps it in.
                    using var content = new FileStream(PathGuard.Long(dstFull), FileMode.Open, FileAccess.Read, FileShare.Read, 1);
                    WriteOut(j, content, target.Substring(j.OutDir.TrimEnd('\\').Length + 1), content.Length, null, DateTime.MinValue);
                }
            }
            catch (IOException e) { Fail(j, link, e.Message); }
            catch (UnauthorizedAccessException e) { Fail(j, link, e.Message); }
            catch (InvalidDataException e) { Fail(j, link, e.Message); }
        }

        /// <summary>
        /// Carries one hard-link entry's names and time from RunLib to MakeHardLinkCopy.
        /// </summary>
        sealed class HardLink
        {
            public string Name, RawName, Rel, OutRel, Target, TargetRaw, TargetRel;
            public DateTime MTime;
        }

        /// <summary>
        /// 하드 링크는 원본 파일을 복사한 따로 선 파일로 만든다.
        /// </summary>
        static void MakeHardLinkCopy(Job j, HardLink h)
        {
            var r = j.Result;
            // The target is looked up by name, then raw name, then relative path.
            if (!j.Extracted.TryGetValue(LinkKey(h.Target), out var src))
            {
                if (h.TargetRaw == null || !j.ExtractedRaw.TryGetValue(LinkKey(h.TargetRaw), out src))
                    if (!j.ExtractedRel.TryGetValue(h.TargetRel, out src))
                    {
                        r.Warnings.Add("하드 링크의 원본 파일을 이번에 풀지 않아 만들지 않음: " + h.Name + " → " + h.Target);
                        r.Skipped++;
                        return;
                    }
            }
            try
            {
                // Reading through a link inside the output folder is refused.
                if (j.ThroughLink(src)) throw new IOException("대상 폴더 안의 연결(정션·링크)을 거쳐 쓰지 않음");
                using (var s = new FileStream(PathGuard.Long(src), FileMode.Open, FileAccess.Read, FileShare.Read, 1))
                    WriteOut(j, s, h.OutRel, s.Length, null, h.MTime);
                Remember(j, h.Name, h.RawName, h.Rel, h.OutRel);
                // 나중에 원본이 채워질 때 이 사본도 함께 채우도록 적어 둔다.
                if (!j.LinkCopies.TryGetValue(src, out var cp)) j.LinkCopies[src] = cp = new List<string>();
                cp.Add(PathGuard.Combine(j.OutDir, h.OutRel));
            }
            catch (IOException e) { Fail(j, h.Name, e.Message); }
            catch (UnauthorizedAccessException e) { Fail(j, h.Name, e.Message); }
            catch (InvalidDataException e) { Fail(j, h.Name, e.Message); }
        }

        /// <summary>
        /// Chooses the output path for one file entry: makes its parent chain, settles clashes with
        /// existing files unless in staging, and handles clashes between entries of this job.
        /// Returns null to skip.
        /// </summary>
        static string Place(Job j, string name, string rel, bool explicitUtf8)
        {
            string parent = Path.GetDirectoryName(rel);
            if (!string.IsNullOrEmpty(parent))
            {
                string pd = EnsureDir(j, parent);
                // EnsureDir may have renamed the parent, so the file name is joined to the folder
                // actually used.
                rel = Path.Combine(pd, Path.GetFileName(rel));
            }
            var resolved = j.Fresh ? rel : ResolveOne(j, rel);
            if (resolved == null) return null;
            var full = PathGuard.Combine(j.OutDir, resolved);
            lock (j.Lock)
            {
                // From maps each output path already used to the entry name written there.
                bool seen = j.From.TryGetValue(full, out var prev);
                // A repeated name that is explicitly UTF-8 and holds composable characters may be
                // an NFC/NFD pair that collapsed to one path, so it is kept as a separate file.
                bool composed = seen && prev == name && explicitUtf8 && HasComposable(name);
                // A plain repeat of the same name overwrites the earlier file.
                if (seen && prev == name && !composed)
                    j.Result.Warnings.Add("같은 이름이 두 번 있어 뒤의 것을 씀: " + name);
                else if (seen || Directory.Exists(PathGuard.Long(full)))
                {
                    var alt = UniqueOut(j, full);
                    // The warning names the cause: a folder in the way, a possible NFC/NFD pair, a
                    // case-only difference, or another name that maps to the same Windows path.
                    string why = !seen ? "같은 이름의 폴더가 있어 따로 풀었음: "
                               : composed ? "같은 이름이 두 번 있는데 글자 조합(NFC·NFD)만 달랐을 수 있어 따로 풀었음: "
                               : string.Equals(prev, name, StringComparison.OrdinalIgnoreCase) ? "대소문자만 다른 같은 이름이 있어 따로 풀었음: "
                               : "Windows 에서 같은 이름이 되는 항목이 있어 따로 풀었음: ";
                    j.Result.Warnings.Add(why + name + " → " + Path.GetFileName(alt));
                    full = alt;
                    resolved = alt.Substring(j.OutDir.TrimEnd('\\').Length + 1);
                }
                j.From[full] = name;
            }
            return resolved;
        }

        /// <summary>상위 폴더 체인(앞에서 안 만든 것만)을 만들고, 같은 이름의 파일이 있는 자리는 (n) 이름으로 돌린다.</summary>
        static string EnsureDir(Job j, string relDir)
        {
            // Cache from the requested relative folder to the folder actually used, which may
            // carry ' (n)' renames.
            if (j.EnsuredDirs.TryGetValue(relDir, out var hit)) return hit;
            var missing = new Stack<string>();
            string ensuredPrefix = null;
            var rest = relDir;
            // Walks up until a cached prefix is found, pushing the missing parts. Example: 'a\b\c'
            // with 'a' cached as 'a (2)' pushes 'c' and 'b', then builds 'a (2)\b' and 'a
            // (2)\b\c'.
            for (;;)
            {
                var sep = rest.LastIndexOf('\\');
                missing.Push(sep < 0 ? rest : rest.Substring(sep + 1));
                if (sep < 0) break;
                rest = rest.Substring(0, sep);
                if (j.EnsuredDirs.TryGetValue(rest, out var mapped)) { ensuredPrefix = mapped; break; }
            }
            // parentFull follows the requested spelling and ensuredPrefix the folder actually
            // used.
            string parentFull = ensuredPrefix == null ? null : rest;
            while (missing.Count > 0)
            {
                string part = missing.Pop();
                parentFull = parentFull == null ? part : parentFull + "\\" + part;
                ensuredPrefix = ensuredPrefix == null ? part : ensuredPrefix + "\\" + part;
                // A rename recorded earlier for this prefix is reused.
                if (j.DirRemap.TryGetValue(ensuredPrefix, out var remapped)) { ensuredPrefix = remapped; continue; }
                var full = PathGuard.Combine(j.OutDir, ensuredPrefix);
                bool known; lock (j.Lock) known = j.MadeDirs.Contains(full);
                // A file, written now or already on disk, at the folder's name moves the folder to
                // ' (2)', ' (3)' and so on.
                if (!known && (j.From.ContainsKey(full) || File.Exists(PathGuard.Long(full))))
                {
                    int n = 2; string alt;
                    do { alt = full + " (" + n + ")"; n++; } while (j.From.ContainsKey(alt) || File.Exists(PathGuard.Long(alt)) || Directory.Exists(PathGuard.Long(alt)));
                    var rel = alt.Substring(j.OutDir.TrimEnd('\\').Length + 1);
                    j.Result.Warnings.Add("같은 이름의 파일이 있어 폴더를 따로 풀었음: " + ensuredPrefix + " → " + Path.GetFileName(alt));
                    j.DirRemap[ensuredPrefix] = rel;
                    ensuredPrefix = rel;
                }
                MakeDir(j, ensuredPrefix);
                // Every level is cached, so sibling entries skip the walk.
                j.EnsuredDirs[parentFull] = ensuredPrefix;
            }
            return ensuredPrefix;
        }

        /// <summary>
        /// True when decomposition would change the string, that is when it holds precomposed
        /// characters; an invalid string counts as false.
        /// </summary>
        static bool HasComposable(string s)
        { try { return !s.IsNormalized(NormalizationForm.FormD); } catch (ArgumentException) { return false; } }

        /// <summary>
        /// Like UniquePath, but also avoids paths already given to entries in this job.
        /// </summary>
        static string UniqueOut(Job j, string full)
        {
            string dir = Path.GetDirectoryName(full);
            string file = Path.GetFileName(full);
            string stem = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            for (int n = 2; ; n++)
            {
                string alt = Path.Combine(dir, stem + " (" + n + ")" + ext);
                if (!j.From.ContainsKey(alt) && !File.Exists(PathGuard.Long(alt)) && !Directory.Exists(PathGuard.Long(alt)))
                    return alt;
            }
        }

        /// <summary>풀어 넣은 자리를 항목 이름·원래 이름·상대 경로로 기억한다(하드 링크가 원본을 찾을 때 쓴다).</summary>
        static void Remember(Job j, string name, string rawName, string rel, string outRel)
        {
            // The full output path is stored under three keys, so link lookups succeed with the
            // decoded name, the raw name or the relative path.
            string full = PathGuard.Combine(j.OutDir, outRel);
            j.Extracted[LinkKey(name)] = full;
            if (rawName != null && rawName != name) j.ExtractedRaw[LinkKey(rawName)] = full;
            j.ExtractedRel[rel] = full;
        }

        static string LinkKey(string s)
        {
            // Example: '.\dir//a.txt' becomes 'dir/a.txt'.
            return string.Join("/", s.Replace('\\', '/').Split('/').Where(p => p.Length > 0 && p != "."));
        }

        static DateTime MTime(IntPtr entry)
        {
            // An unset time returns MinValue, so no time is applied.
            if (LibArchive.archive_entry_mtime_is_set(entry) == 0) return DateTime.MinValue;
            return FromUnix(LibArchive.archive_entry_mtime(entry));
        }

        /// <summary>libarchive 가 읽은 항목을 중앙 목록의 항목과 차례대로 짝짓는다.</summary>
        static string MapZipName(Job j, string libName, out ZipEntry matched)
        {
            // Pairs libarchive's next entry with the central list, starting after the last match.
            matched = null;
            var order = j.ZipOrder;
            for (int i = j.ZipPos; libName != null && i < order.Count; i++)
            {
                var z = order[i];
                string rawText = (j.ZipCharset == "CP949" ? ZipReader.Cp949 : Encoding.UTF8).GetString(z.RawName);
                // Compared in three forms: decoded name, raw bytes in the chosen charset, and the
                // Unicode path field.
                if (SameName(z.Name, libName) || SameName(rawText, libName) || z.UnicodePath != null && SameName(z.UnicodePath, libName))
                {
                    j.ZipPos = i + 1;
                    j.ZipMatched.Add(z);
                    matched = z;
                    return z.Name;
                }
                // Only damaged entries may be passed over; the first undamaged mismatch ends the
                // search.
                if (z.Damage == null) break;
            }
            // Without damaged entries a mismatch only turns pairing off and libarchive's name is
            // used; with damaged ones the order cannot be relied on, so extraction stops.
            if (order.Any(e => e.Damage != null))
                throw new InvalidDataException("ZIP 목록과 실제 항목의 차례가 맞지 않고 손상(겹침) 항목이 있어 풀지 않았어요.");
            j.ZipOrder = null;
            return libName;
        }

        static bool SameName(string a, string b)
        {
            // Separators are unified and both sides composed to NFC before comparing.
            return PathGuard.ComposeNfc(a.Replace('\\', '/')) == PathGuard.ComposeNfc(b.Replace('\\', '/'));
        }

        /// <summary>ZIP 의 모든 이름이 UTF-8 로 읽히는지 본다.</summary>
        static bool ZipNamesUtf8(Job j, IntPtr arc, int rc, IntPtr entry, long arcLen)
        {
            // Reads every header with the UTF-8 option and returns false at the first name without
            // a wide form; a stall or a fatal error ends the scan with true.
            int retry = 0;
            long last = -1;
            while (rc != 1)
            {
                j.Ct.ThrowIfCancellationRequested();
                if (rc == -10)
                {
                    long bytes = LibArchive.archive_filter_bytes(arc, 0);
                    if (++retry > 100000 || bytes <= last) break;
                    last = bytes;
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
                else
                {
                    retry = 0;
                    if (rc < -20) break;
                    if (LibArchive.EntryNameW(entry) == null) return false;
                    j.Prog.Done = Math.Min(LibArchive.archive_filter_bytes(arc, -1), arcLen);
                    // Data is skipped, and a fatal skip ends the scan.
                    if (LibArchive.archive_read_data_skip(arc) < -20) break;
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
            }
            return true;
        }

        /// <summary>
        /// Runs alongside tar.exe and returns the name scan for a tar or the 0x10000 family;
        /// anything else, or a file that cannot be opened, gives null.
        /// </summary>
        static TarNames ScanForTar(Job j)
        {
            IntPtr arc;
            try { arc = Open(j, false, "UTF-8"); }
            catch (UnsupportedArchiveException) { return null; }
            catch (WrongPasswordException) { return null; }
            try
            {
                int rc = LibArchive.archive_read_next_header(arc, out IntPtr entry);
                if (rc == 1) return null;
                int format = LibArchive.archive_format(arc) & 0xFF0000;
                // A tar is scanned through the handle already open with UTF-8; the other family is
                // reopened with raw names.
                if (format == 0x30000) return ScanTar(j, arc, rc, entry, 0, false, false);
                if (format != 0x10000) return null;
                LibArchive.archive_read_free(arc); arc = IntPtr.Zero;
                arc = Open(j, false, null, true);
                rc = LibArchive.archive_read_next_header(arc, out entry);
                return ScanTar(j, arc, rc, entry, 0, false, true);
            }
            finally { if (arc != IntPtr.Zero) LibArchive.archive_read_free(arc); }
        }

        /// <summary>tar 의 이름들을 한 번 훑어 문자 집합과 이름 충돌을 살핀다.</summary>
        static TarNames ScanTar(Job j, IntPtr arc, int rc, IntPtr entry, long arcLen, bool progress, bool allRaw)
        {
            // Scans every header without reading data, recording per entry a hash of name and
            // link, whether the name failed as UTF-8, and clashes; the same stall guard as RunLib
            // applies.
            var names = new TarNames { AllRaw = allRaw };
            int retry = 0;
            long last = -1;
            while (rc != 1)
            {
                j.Ct.ThrowIfCancellationRequested();
                if (rc == -10)
                {
                    long bytes = LibArchive.archive_filter_bytes(arc, 0);
                    if (++retry > 100000 || bytes <= last) break;
                    last = bytes;
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
                else
                {
                    retry = 0;
                    if (rc < -20) break;
                    string name = LibArchive.EntryNameW(entry);
                    // With raw names, a name fails when its bytes are not valid UTF-8; otherwise
                    // when no wide name was produced, or when a warning came with bytes that are
                    // not UTF-8.
                    bool failed = allRaw ? name != null && TarNames.RawNotUtf8(name) : name == null || rc == -20 && TarNames.RawNotUtf8(name);
                    // One failed name switches the whole archive to CP949.
                    if (failed) names.Cp949 = true;
                    string link = LibArchive.HardlinkName(entry);
                    names.Add(name, link, failed);
                    names.Note(name, link, LibArchive.archive_entry_filetype(entry) & 0xF000);
                    // Progress is updated only when the scan runs inside RunLib.
                    if (progress)
                    {
                        j.Prog.Current = name;
                        j.Prog.Done = Math.Min(LibArchive.archive_filter_bytes(arc, -1), arcLen);
                    }
                    if (LibArchive.archive_read_data_skip(arc) < -20) break;
                    rc = LibArchive.archive_read_next_header(arc, out entry);
                }
            }
            return names;
        }

        /// <summary>넘치지 않는 합(양수만 더한다).</summary>
        public static long SatSum(IEnumerable<long> xs)
        {
            // Example: long.MaxValue - 10 plus 20 gives long.MaxValue; negative sizes such as -1
            // are ignored.
            long sum = 0;
            foreach (var x in xs)
                if (x > 0) sum = x > long.MaxValue - sum ? long.MaxValue : sum + x;
            return sum;
        }

        static DateTime FromUnix(long sec)
        {
            // Out-of-range seconds give MinValue, meaning no time.
            try { return Epoch.AddSeconds(sec); }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        static IntPtr Open(Job j, bool raw, string tarCharset, bool rawNames = false)
        {
            // Builds a reader with the filters from SupportSafeFilters and either the raw format
            // or all formats.
            IntPtr arc = LibArchive.archive_read_new();
            LibArchive.SupportSafeFilters(arc);
            if (raw) LibArchive.archive_read_support_format_raw(arc);
            else
            {
                LibArchive.archive_read_support_format_all(arc);
                // CP949 is the default header charset unless raw names are asked for.
                if (!rawNames) LibArchive.archive_read_set_options(arc, "hdrcharset=CP949");
                // ZIP names use j.ZipCharset when known; otherwise UTF-8 only when the requested
                // tar charset is UTF-8, else CP949.
                LibArchive.archive_read_set_options(arc, "zip:hdrcharset=" + (j.ZipCharset ?? (tarCharset == "UTF-8" ? "UTF-8" : "CP949")));
                if (tarCharset != null) LibArchive.archive_read_set_options(arc, "tar:hdrcharset=" + tarCharset);
            }
            if (j.Password != null)
                LibArchive.archive_read_add_passphrase(arc, Encoding.UTF8.GetBytes(j.Password + "\0"));
            int rc;
            // With OpenSource set, each open reads a new stream, and the source is kept in
            // j.Sources for disposal.
            if (j.OpenSource != null)
            {
                var source = new LibStreamSource(j.OpenSource());
                j.Sources.Add(source);
                rc = source.Open(arc);
            }
            else
            {
                // All volume parts are opened as one sequence with 1 MiB blocks.
                rc = LibArchive.OpenFiles(arc, j.Volumes != null ? j.Volumes.Select(v => v.Path).ToArray() : new[] { j.Archive }, 1024 * 1024);
            }
            if (rc != 0)
            {
                string err = LibArchive.Error(arc);
                LibArchive.archive_read_free(arc);
                // Open errors whose text mentions a password become WrongPasswordException, and
                // all others UnsupportedArchiveException.
                if (IsPasswordError(err)) throw new WrongPasswordException();
                throw new UnsupportedArchiveException("열 수 없는 압축 파일입니다: " + err);
            }
            return arc;
        }

        static IntPtr OpenRaw(Job j)
        {
            IntPtr arc = Open(j, true, null);
            // A single filter means no decompression layer, so the file is not a compressed
            // stream.
            if (LibArchive.archive_filter_count(arc) <= 1)
            {
                LibArchive.archive_read_free(arc);
                throw new UnsupportedArchiveException("압축 파일이 아니거나 보따리가 모르는 형식입니다.");
            }
            return arc;
        }

        /// <summary>압축을 벗긴 내용이 0 바이트뿐인지 본다.</summary>
        static bool AllZero(Job j)
        {
            IntPtr arc = Open(j, true, null);
            try
            {
                // The raw reader exposes one entry; failing to read its header counts as not all
                // zero.
                if (LibArchive.archive_read_next_header(arc, out _) != 0) return false;
                var buf = new byte[64 * 1024];
                for (;;)
                {
                    j.Ct.ThrowIfCancellationRequested();
                    long n = (long)LibArchive.archive_read_data(arc, buf, (UIntPtr)(ulong)buf.Length);
                    if (n == 0) return true;
                    // A read error counts as not all zero.
                    if (n < 0) return false;
                    for (int i = 0; i < n; i++)
                        if (buf[i] != 0) return false;
                }
            }
            finally { LibArchive.archive_read_free(arc); }
        }

        static bool IsPasswordError(string msg)
        {
            // Case-insensitive substring match on libarchive's message.
            return msg.IndexOf("assphrase", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static void ThrowLib(IntPtr arc)
        {
            // Maps the reader's current error: password text to WrongPasswordException, encryption
            // text to UnsupportedArchiveException, anything else to InvalidDataException.
            string err = LibArchive.Error(arc);
            if (IsPasswordError(err)) throw new WrongPasswordException();
            if (err.IndexOf("ncrypt", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new UnsupportedArchiveException("이 암호 방식은 아직 풀 수 없습니다: " + err);
            throw new InvalidDataException(err);
        }

        /// <summary>작업 폴더에 든 것이 하나면 그것만 꺼내고, 여럿이면 자료 이름의 폴더로 옮긴다.</summary>
        static string FinishSmart(string staging, string destRoot, string baseName)
        {
            var items = Directory.EnumerateFileSystemEntries(PathGuard.ForceLong(staging)).ToList();
            // When staging is empty it is removed and the output is the destination root.
            if (items.Count == 0)
            {
                TryDeleteDir(staging);
                return destRoot;
            }
            if (items.Count == 1)
            {
                string only = items[0];
                // A single item is moved out under a unique name; only the staging folder was
                // hidden, not the item.
                string target = UniquePath(Path.Combine(destRoot, Path.GetFileName(only)));
                if (Directory.Exists(only)) Directory.Move(only, PathGuard.ForceLong(target));
                else File.Move(only, PathGuard.ForceLong(target));
                TryDeleteDir(staging);
                return target;
            }
            // With several items, staging itself becomes the unique base-name folder and is
            // unhidden.
            string dest = UniquePath(Path.Combine(destRoot, baseName));
            Directory.Move(PathGuard.Long(staging), PathGuard.Long(dest));
            var di = new DirectoryInfo(PathGuard.Long(dest));
            di.Attributes &= ~FileAttributes.Hidden;
            return dest;
        }

        static string FinishFolder(string staging, string target)
        {
            // UniquePath adds ' (2)' and up if the target appeared meanwhile.
            string dest = UniquePath(target);
            Directory.Move(PathGuard.Long(staging), PathGuard.Long(dest));
            var di = new DirectoryInfo(PathGuard.Long(dest));
            di.Attributes &= ~FileAttributes.Hidden;
            return dest;
        }

        /// <summary>Windows tar 빠른 길을 쓸지 고른다.</summary>
        static bool UseTar(ExtractOptions o, string pw, ZipArchiveInfo zipAll)
        {
            // Never used in test mode, with a password, or without tar.exe.
            if (o.NoTar || o.ForceLibArchive || o.TestOnly || pw != null || !File.Exists(TarExe)) return false;
            // Non-ZIP archives always try tar; RunTar decides afterwards whether its result is
            // kept.
            if (zipAll == null) return true;
            if (zipAll.Entries.Any(e => e.Encrypted)) return false;
            if (zipAll.Entries.Any(e => e.Damage != null)) return false;
            // Encrypted, damaged, extra-field-named or Windows-unfit entries go to other engines.
            if (zipAll.Entries.Any(e => e.NameFromExtra)) return false;
            if (zipAll.Entries.Any(e => HasWinBadChar(e.Name))) return false;
            // 큰 파일 여럿이 대부분이면 병렬로 푸는 우리 엔진이 더 빠르다.
            long total = SatSum(zipAll.Entries.Select(e => e.Size));
            long big = SatSum(zipAll.Entries.Where(e => e.Size >= 32L * 1024 * 1024).Select(e => e.Size));
            int bigCount = zipAll.Entries.Count(e => e.Size >= 32L * 1024 * 1024);
            // Example: two 40 MiB entries and 50 MiB of small ones give big 80 and total 130; 160
            // ≥ 130, so the own parallel engine is chosen.
            bool ownFaster = bigCount >= 2 && big * 2 >= total && zipAll.Entries.All(ZipReader.MethodSupported);
            return !ownFaster;
        }

        /// <summary>
        /// Windows tar 로 작업 폴더에 푼다. 결과를 믿을 수 없으면 false 를 돌려주고, 부른 쪽이 다른 엔진으로 다시 푼다.
        /// </summary>
        static bool RunTar(Job j, ZipArchiveInfo zipAll)
        {
            var r = j.Result;
            // Entry sizes by name, used to advance progress as tar reports each file.
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (zipAll != null)
            {
                foreach (var e in zipAll.Entries)
                    if (!e.IsDirectory) sizes[e.Name.Replace('\\', '/')] = e.Size;
                j.Prog.Total = SatSum(sizes.Values);
            }
            else j.Prog.Total = 0;

            // 명령줄은 ANSI 코드 페이지로 건너가므로, 그 페이지로 옮길 수 없는 경로면 쓰지 않는다.
            var ansi = Encoding.Default;
            // A round trip through the ANSI code page finds paths that could not be passed intact.
            foreach (var path in new[] { j.Archive, j.OutDir })
                if (ansi.GetString(ansi.GetBytes(path)) != path) return false;

            // Archive and output paths are quoted; with -v tar lists entries, which are read from
            // standard error below.
            string args = "-x -v -f \"" + j.Archive + "\" -C \"" + j.OutDir + "\"";
            if (zipAll != null) args += " --options zip:hdrcharset=" + j.ZipCharset;
            else args += " --options tar:hdrcharset=UTF-8,zip:hdrcharset=UTF-8";
            // Tar output is decoded with the OEM code page.
            var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            var psi = new ProcessStartInfo(TarExe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true,
                StandardErrorEncoding = oem, StandardOutputEncoding = oem,
                WorkingDirectory = j.OutDir
            };
            var notes = new List<string>();
            bool fallback = false;
            // For non-ZIP archives the name scan runs alongside tar.
            var scanTask = zipAll == null ? Task.Run(() => ScanForTar(j)) : null;
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int fileCount = 0, dirCount = 0, exit;
            using (var p = Process.Start(psi))
            using (j.Ct.Register(() =>
            {
                // Cancellation kills tar; errors from a process that already exited are ignored.
                try { if (!p.HasExited) p.Kill(); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }))
            {
                // Standard input is closed and standard output drained asynchronously, so the
                // process cannot block on them.
                p.StandardInput.Close();
                p.OutputDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                string line;
                while ((line = p.StandardError.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    // A line 'x name' without ': ' is one extracted entry. Of the other lines,
                    // only 'Removing leading' messages are kept as notes, with any 'tar.exe: '
                    // prefix cut off, and the drive-letter one still rejects the result; every
                    // other line rejects it.
                    if (line.StartsWith("x ") && line.IndexOf(": ", StringComparison.Ordinal) < 0)
                    {
                        string name = line.Substring(2);
                        string key = TarKey(name);
                        // A name Windows would alter, a file/folder clash or a duplicate file
                        // rejects the result.
                        if (HasWinBadChar(name.TrimEnd('/'))) fallback = true;
                        if (name.EndsWith("/"))
                        {
                            if (files.Contains(key)) fallback = true;
                            dirs.Add(key);
                            dirCount++;
                        }
                        else
                        {
                            if (!files.Add(key) || dirs.Contains(key)) fallback = true;
                            // Every parent of a file must be a folder, not a file.
                            for (int slash = key.IndexOf('/'); slash > 0; slash = key.IndexOf('/', slash + 1))
                            {
                                string parent = key.Substring(0, slash);
                                if (files.Contains(parent)) fallback = true;
                                dirs.Add(parent);
                            }
                            fileCount++;
                            j.Prog.Current = name;
                            Interlocked.Increment(ref j.Prog.Files);
                            // Progress advances by the listed size when the name is known.
                            if (sizes.TryGetValue(name, out long size)) Interlocked.Add(ref j.Prog.Done, size);
                        }
                    }
                    else if (line.IndexOf("Removing leading drive letter", StringComparison.OrdinalIgnoreCase) >= 0) fallback = true;
                    else if (line.IndexOf("Removing leading", StringComparison.OrdinalIgnoreCase) >= 0)
                        notes.Add(line.StartsWith("tar.exe: ") ? line.Substring(9) : line);
                    else fallback = true;
                }
                p.WaitForExit();
                exit = p.ExitCode;
                j.Ct.ThrowIfCancellationRequested();
            }

            // Fewer files than the ZIP lists, not counting folders and links, means tar missed
            // something.
            if (zipAll != null && fileCount < zipAll.Entries.Count(e => !e.IsDirectory && !e.IsSymlink)) fallback = true;
            if (zipAll == null && fileCount == 0 && dirCount == 0) fallback = true;
            if (scanTask != null)
            {
                TarNames scan = null;
                // A failed scan rejects the tar result.
                try { scan = scanTask.Result; }
                catch (AggregateException) { fallback = true; }
                j.Ct.ThrowIfCancellationRequested();
                // Kept on the job so a fallback RunLib pass reuses it.
                j.TarScan = scan;
                // Rejected when names need CP949, collide, include a non-ASCII hard link, when tar
                // made fewer files than the scan counted, or when raw names contain non-ASCII.
                if (scan != null && (scan.Cp949 || scan.Collide || scan.RiskyLink || fileCount < scan.NonDirs || scan.AllRaw && scan.AnyNonAscii))
                    fallback = true;
            }
            if (exit != 0 || fallback) return false;

            r.Engine = "Windows tar(빠른 길) + 보따리 마무리";
            r.Dirs = dirCount;
            r.Warnings.AddRange(notes);
            int outFiles = 0;
            long outBytes = 0;
            // Hard links are split only for archives that are neither ZIP nor 7z.
            bool splitLinks = zipAll == null && !Is7z(j.Archive);
            string root = PathGuard.ForceLong(j.OutDir).TrimEnd('\\');

            // ① tar 가 만든 링크를 지운다.
            var stack = new Stack<string>();
            // Pass one deletes every reparse point tar created, without going into it.
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                foreach (var fi in new DirectoryInfo(dir + "\\").EnumerateFileSystemInfos())
                {
                    bool isDir = (fi.Attributes & FileAttributes.Directory) != 0;
                    string path = dir + "\\" + fi.Name;
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        r.Warnings.Add("바로 가기(심볼릭 링크)는 만들지 않음: " + fi.Name);
                        r.Skipped++;
                        if (isDir) Directory.Delete(path, false);
                        else File.Delete(path);
                    }
                    else if (isDir) stack.Push(path);
                }
            }

            // ② 이름을 Windows 에 맞게 고치고, 하드 링크를 떼어 내고, 수를 센다.
            stack.Push(root);
            // Pass two renames names Windows cannot hold, splits hard links, counts files and
            // bytes, and copies the zone mark.
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                foreach (var fi in new DirectoryInfo(dir + "\\").EnumerateFileSystemInfos())
                {
                    bool isDir = (fi.Attributes & FileAttributes.Directory) != 0;
                    string path = dir + "\\" + fi.Name;
                    // A link still present after pass one aborts with an error.
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("작업 폴더에 지우지 못한 링크가 남았습니다: " + fi.Name);
                    string clean = PathGuard.FitName(PathGuard.CleanName(fi.Name));
                    if (clean != fi.Name)
                    {
                        // An empty cleaned name becomes '_', and UniquePath avoids names already
                        // present.
                        string alt = UniquePath(Path.Combine(PathGuard.Unprefix(dir), clean.Length == 0 ? "_" : clean));
                        if (isDir) Directory.Move(path, PathGuard.ForceLong(alt));
                        else File.Move(path, PathGuard.ForceLong(alt));
                        r.Warnings.Add("Windows 에서 쓸 수 없는 이름이라 바꿔 풀었음: 「" + fi.Name + "」 → 「" + Path.GetFileName(alt) + "」");
                        path = PathGuard.ForceLong(alt);
                    }
                    if (isDir) stack.Push(path);
                    else
                    {
                        // A file with more than one link is copied to a temp name, the original
                        // deleted and the copy moved back, leaving an independent file.
                        if (splitLinks && Native.LinkCount(path) > 1)
                        {
                            string copy = dir + "\\.~btr-" + Guid.NewGuid().ToString("N");
                            File.Copy(path, copy, false);
                            File.Delete(path);
                            File.Move(copy, path);
                            r.Warnings.Add("하드 링크는 따로 선 파일로 풀었음: " + fi.Name);
                        }
                        outFiles++;
                        outBytes += ((FileInfo)fi).Length;
                        if (j.Zone != null)
                        {
                            try { Native.WriteZone(PathGuard.Unprefix(path), j.Zone); } catch (IOException) { }
                        }
                    }
                }
            }
            // The counts come from the output tree, not from tar's listing.
            r.Files = outFiles;
            r.Bytes = outBytes;
            j.Prog.Done = j.Prog.Total > 0 ? j.Prog.Total : 0;
            return true;
        }

        /// <summary>Windows 에서 그대로 쓸 수 없거나 짧은 이름(8.3)과 헷갈릴 수 있는 이름인지 본다.</summary>
        static bool HasWinBadChar(string name)
        {
            if (name == null) return false;
            // Control characters and : * ? " < > | make a name unfit.
            foreach (char ch in name)
                if (ch < ' ' || ch == ':' || ch == '*' || ch == '?' || ch == '"' || ch == '<' || ch == '>' || ch == '|') return true;
            foreach (var part in name.Replace('\\', '/').Split('/'))
            {
                if (part.Length == 0 || part == "." || part == "..") continue;
                // A part that CleanName would change cannot be used as is.
                if (PathGuard.CleanName(part) != part) return true;
                // A tilde followed by a digit looks like an 8.3 short name, such as 'PROGRA~1'.
                for (int t = part.IndexOf('~'); t >= 0 && t + 1 < part.Length; t = part.IndexOf('~', t + 1))
                    if (char.IsDigit(part[t + 1])) return true;
            }
            return false;
        }

        static string TarKey(string name)
        {
            // Same normalisation as LinkKey, used to compare the paths tar reports.
            return string.Join("/", name.Replace('\\', '/').Split('/').Where(p => p.Length > 0 && p != "."));
        }

        static bool IsGzip(string path)
        {
            // Checks the two gzip magic bytes.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16))
                return fs.ReadByte() == 0x1F && fs.ReadByte() == 0x8B;
        }

        /// <summary>gzip 을 끝까지 풀어 보아 확인 값(CRC)이 맞는지 본다.</summary>
        static void VerifyGzip(string path, List<VolumePart> volumes, CancellationToken ct)
        {
            var buf = new byte[256 * 1024];
            try
            {
                // Reads the whole decompressed stream once and discards it.
                Stream raw = volumes == null ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536) : new VolumeStream(volumes);
                using (raw)
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                {
                    while (gz.Read(buf, 0, buf.Length) > 0) ct.ThrowIfCancellationRequested();
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException)
            {
                // Any decode or read error turns into this one message.
                throw new InvalidDataException("gzip 확인 값(CRC)이 맞지 않아요. 압축 파일이 손상됐을 수 있어 풀지 않았어요.");
            }
        }

        static bool Is7z(string path)
        {
            var head = new byte[6];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16))
                if (fs.Read(head, 0, 6) < 6) return false;
            // Compares the six-byte 7z signature; shorter files are not 7z.
            return head[0] == (byte)'7' && head[1] == (byte)'z' && head[2] == 0xBC && head[3] == 0xAF && head[4] == 0x27 && head[5] == 0x1C;
        }

        /// <summary>이미 있는(또는 피할) 이름이면 " (n)" 을 붙인 빈 이름을 준다.</summary>
        public static string UniquePath(string full, ISet<string> avoid = null)
        {
            // Returns full unchanged when nothing exists there and avoid does not hold it.
            if (!File.Exists(PathGuard.Long(full)) && !Directory.Exists(PathGuard.Long(full)) && (avoid == null || !avoid.Contains(full)))
                return full;
            string dir = Path.GetDirectoryName(full);
            bool isDir = Directory.Exists(PathGuard.Long(full));
            string name = Path.GetFileName(full);
            // For a folder the whole name is the stem, so 'v1.2' becomes 'v1.2 (2)'; for a file
            // 'a.txt' becomes 'a (2).txt', then 'a (3).txt'.
            string stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
            string ext = isDir ? "" : Path.GetExtension(name);
            for (int n = 2; ; n++)
            {
                string alt = Path.Combine(dir, stem + " (" + n + ")" + ext);
                if (!File.Exists(PathGuard.Long(alt)) && !Directory.Exists(PathGuard.Long(alt)) && (avoid == null || !avoid.Contains(alt)))
                    return alt;
            }
        }

        internal static bool TryDeleteDir(string d)
        {
            string dirL = PathGuard.ForceLong(d);
            // Up to six attempts 150 ms apart; returns whether the folder is gone at the end.
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    if (!Directory.Exists(dirL)) return true;
                    // Read-only flags are cleared before the recursive delete.
                    ClearReadOnly(dirL);
                    Directory.Delete(dirL, true);
                    return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(150);
            }
            return !Directory.Exists(dirL);
        }

        internal static void ClearReadOnly(string dir)
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                foreach (var fi in new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                {
                    var attrs = fi.Attributes;
                    // Reparse points are neither changed nor entered, so the walk stays inside
                    // dir.
                    if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                    if ((attrs & FileAttributes.ReadOnly) != 0) fi.Attributes = attrs & ~FileAttributes.ReadOnly;
                    if ((attrs & FileAttributes.Directory) != 0) stack.Push(fi.FullName);
                }
            }
        }

        /// <summary>
        /// Double extensions that BaseName removes as a whole.
        /// </summary>
        static readonly string[] MultiExt = { ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst", ".tar.lz", ".tar.lzma", ".tar.z", ".tar.lz4" };

        /// <summary>자료 파일 이름에서 확장자·조각 번호를 뗀 이름.</summary>
        public static string BaseName(string archive)
        {
            // Examples: 'x.tar.gz' gives 'x'; 'x.7z.001' gives 'x', since a three-digit part
            // extension is dropped along with the one before it; 'x.part2.rar' gives 'x'. A name
            // that is only '.tar.gz' falls through to the single-extension rules.
            var n = Path.GetFileName(archive);
            var low = n.ToLowerInvariant();
            string stem = null;
            foreach (var ext in MultiExt)
                if (low.EndsWith(ext) && n.Length > ext.Length) { stem = n.Substring(0, n.Length - ext.Length); break; }
            if (stem == null)
            {
                stem = Path.GetFileNameWithoutExtension(n);
                var e = Path.GetExtension(n);
                if (e.Length == 4 && int.TryParse(e.Substring(1), out _)) stem = Path.GetFileNameWithoutExtension(stem);
                var m = Regex.Match(stem, @"^(.*)\.(?:part|vol)\d+$", RegexOptions.IgnoreCase);
                if (m.Success) stem = m.Groups[1].Value;
            }
            // Trailing dots and spaces are trimmed because Windows drops them from names.
            stem = stem.TrimEnd('.', ' ');
            var safe = PathGuard.ToSafeRelative(stem);
            // The fallback name is used when the stem is empty, is rejected by ToSafeRelative, or
            // would contain a folder separator.
            return string.IsNullOrEmpty(safe) || safe.Contains("\\") ? "보따리" : safe;
        }

        /// <summary>
        /// State for one pass, shared by every engine; collections that the parallel ZIP workers
        /// touch are guarded by Lock.
        /// </summary>
        sealed class Job
        {
            public string Archive, OutDir, Password, Zone, BaseName, ZipCharset;
            public List<VolumePart> Volumes;
            /// <summary>RAR 암호 풀기가 모아 온 것.</summary>
            public RarPlain Rar;
            /// <summary>암호 걸린 항목 중 풀어 본 것과 맞게 나온 것.</summary>
            public int RarTried, RarOk;
            /// <summary>libarchive 에 넘길 자료 스트림을 여는 방법.</summary>
            public Func<Stream> OpenSource;
            public ExtractOptions Options;
            public IExtractUi Ui;
            public ExtractProgress Prog;
            public CancellationToken Ct;
            public ExtractResult Result;
            /// <summary>
            /// Full output paths written in this job and in earlier retries, compared without case.
            /// </summary>
            public HashSet<string> Written;
            /// <summary>
            /// ZIP central entries ordered by local header offset, for pairing with libarchive;
            /// ZipPos is the next index to try.
            /// </summary>
            public List<ZipEntry> ZipOrder;
            public int ZipPos;
            /// <summary>
            /// Count of names rejected by ToSafeRelative so far, used to limit warnings.
            /// </summary>
            public int UnsafeSkips;
            /// <summary>tar 빠른 길이 훑어 둔 이름 목록. 다시 풀 때 그대로 쓴다.</summary>
            public TarNames TarScan;
            /// <summary>이 작업의 충돌 해소 방법.</summary>
            public ConflictAction Policy;
            /// <summary>새로 만든 임시 폴더에 푸는 중.</summary>
            public bool Fresh;

            /// <summary>
            /// Libarchive sources opened through OpenSource, disposed by RunRarCrypt.
            /// </summary>
            public List<LibStreamSource> Sources = new List<LibStreamSource>();
            public readonly HashSet<string> WrittenExact = new(StringComparer.Ordinal);
            /// <summary>
            /// Output full path to the entry name placed there.
            /// </summary>
            public readonly Dictionary<string, string> From = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Extracted is keyed by the LinkKey of the name, ExtractedRaw by the LinkKey of the
            /// raw name and ExtractedRel by relative path; all map to full output paths.
            /// </summary>
            public readonly Dictionary<string, string> Extracted = new(StringComparer.Ordinal);
            public readonly Dictionary<string, string> ExtractedRaw = new(StringComparer.Ordinal);
            public readonly Dictionary<string, string> ExtractedRel = new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<ZipEntry> ZipMatched = new();
            /// <summary>
            /// Hard-link source to the copies made from it.
            /// </summary>
            public readonly Dictionary<string, List<string>> LinkCopies = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// DirRemap maps a folder prefix to its renamed folder; EnsuredDirs maps a requested
            /// folder to the folder used.
            /// </summary>
            public readonly Dictionary<string, string> DirRemap = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> EnsuredDirs = new(StringComparer.OrdinalIgnoreCase);
            public readonly object Lock = new object();
            /// <summary>
            /// MadeDirs holds folders created in this job; Replace holds existing files to
            /// overwrite through a temp swap.
            /// </summary>
            public readonly HashSet<string> MadeDirs = new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Replace = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Per-folder name cache for Exists, per-path link results for ThroughLink, and folders
            /// whose whole chain was already checked.
            /// </summary>
            readonly Dictionary<string, HashSet<string>> _listing = new(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, bool> _link = new(StringComparer.OrdinalIgnoreCase);
            readonly HashSet<string> _chainOk = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// 이 경로가 대상 폴더 안의 정션·심링크를 거치는지 본다.
            /// </summary>
            public bool ThroughLink(string full)
            {
                if (Fresh) return false;   // 임시 폴더는 보따리가 막 만든 자리다
                string root = OutDir.TrimEnd('\\');
                // Walks from full up toward OutDir, stopping at a folder whose chain was already
                // checked; each path's result is cached.
                for (var p = full; p != null && p.Length > root.Length; p = Path.GetDirectoryName(p))
                {
                    lock (Lock) { if (_chainOk.Contains(p)) break; }
                    bool link;
                    lock (Lock)
                    {
                        if (!_link.TryGetValue(p, out link))
                        {
                            // A reparse point counts only when it is a name surrogate, and a
                            // missing path is not a link.
                            try { link = (File.GetAttributes(PathGuard.ForceLong(p)) & FileAttributes.ReparsePoint) != 0 && Native.IsNameSurrogate(PathGuard.ForceLong(p)); }
                            catch (FileNotFoundException) { link = false; } catch (DirectoryNotFoundException) { link = false; }
                            _link[p] = link;
                        }
                    }
                    if (link) return true;
                }
                string parent = Path.GetDirectoryName(full);
                // After a walk with no link, the parent is recorded so later files in the same
                // folder stop at once.
                lock (Lock) { if (parent != null && parent.Length > root.Length) _chainOk.Add(parent); }
                return false;
            }

            /// <summary>
            /// 같은 이름이 이미 있는지 본다. 폴더 목록을 한 번 읽어 두고 쓰며, 짧은 이름(~)이 섞인 것은 직접 묻는다.
            /// </summary>
            public bool Exists(string full)
            {
                // Names containing '~' are checked directly, since a short name can match a file
                // whose listing shows only its long name.
                bool tilde = Path.GetFileName(full).IndexOf('~') >= 0;
                if (tilde)
                {
                    string L = PathGuard.Long(full);
                    return File.Exists(L) || Directory.Exists(L);
                }
                string dir = Path.GetDirectoryName(full);
                // Each folder's listing is read once and not refreshed.
                if (!_listing.TryGetValue(dir, out var names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string dirL = PathGuard.Long(dir);
                    if (Directory.Exists(dirL)) foreach (var p in Directory.EnumerateFileSystemEntries(dirL)) names.Add(Path.GetFileName(p));
                    _listing[dir] = names;
                }
                return names.Contains(Path.GetFileName(full));
            }
        }

        /// <summary>tar 이름을 훑은 결과: 문자 집합 판단과 이름 충돌.</summary>
        sealed class TarNames
        {
            /// <summary>
            /// Cp949 is set when any name failed as UTF-8; NonDirs counts entries that are not
            /// folders; Collide, RiskyLink and AnyNonAscii feed RunTar's decision to reject the tar
            /// result.
            /// </summary>
            public bool Cp949;
            public bool AllRaw;
            public int NonDirs;
            public bool Collide;
            public bool RiskyLink;
            public bool AnyNonAscii;

            /// <summary>
            /// Two hashes per entry, name at 2*idx and link at 2*idx+1, plus one failure flag per
            /// entry.
            /// </summary>
            readonly List<ulong> _h = new List<ulong>();
            readonly List<bool> _failed = new List<bool>();
            readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);
            readonly HashSet<string> _dirs = new(StringComparer.OrdinalIgnoreCase);

            public void Add(string name, string link, bool failed)
            {
                _h.Add(Hash(name));
                _h.Add(Hash(link));
                _failed.Add(failed);
            }

            public void Note(string name, string link, uint type)
            {
                // Entries of type 0x4000 are folders.
                if (type != 0x4000) NonDirs++;
                if (NonAscii(name) || NonAscii(link)) AnyNonAscii = true;
                // A hard link whose name or target is non-ASCII is flagged.
                if (link != null && (NonAscii(link) || NonAscii(name))) RiskyLink = true;
                if (name == null) return;
                if (HasWinBadChar(name)) Collide = true;
                // Keys use NFC form and normalised separators, so names spelled or encoded
                // differently but mapping to one path collide.
                string key = TarKey(PathGuard.ComposeNfc(name));
                if (key.Length == 0) return;
                if (type == 0x4000)
                {
                    if (_files.Contains(key)) Collide = true;
                    _dirs.Add(key);
                }
                else if (!_files.Add(key) || _dirs.Contains(key)) Collide = true;
                // Each parent of the entry is a folder; a file already at that path is a clash.
                for (int slash = key.IndexOf('/'); slash > 0; slash = key.IndexOf('/', slash + 1))
                {
                    string parent = key.Substring(0, slash);
                    if (_files.Contains(parent)) Collide = true;
                    _dirs.Add(parent);
                }
            }

            static bool NonAscii(string s)
            {
                if (s == null) return false;
                foreach (char c in s)
                    if (c >= 128) return true;
                return false;
            }

            /// <summary>ISO-8859-1 로 읽힌 이름을 원래 바이트로 되돌려 알맞은 문자 집합으로 읽는다.</summary>
            public string Decode(int idx, int which, string latin1, out bool explicitUtf8)
            {
                // latin1 holds one char per original byte, so the bytes can be rebuilt exactly
                // when every char is at most 255.
                explicitUtf8 = false;
                if (latin1 == null) return null;
                // True when the scan pass, read with the UTF-8 option, produced the same text,
                // meaning the name did not depend on the charset.
                bool sameAsScan = !AllRaw && 2 * idx + which < _h.Count && _h[2 * idx + which] == Hash(latin1);
                var bytes = new byte[latin1.Length];
                bool high = false;
                for (int i = 0; i < latin1.Length; i++)
                {
                    char c = latin1[i];
                    // A char above 255 cannot come from the ISO-8859-1 read, so the name was given
                    // as Unicode and is kept.
                    if (c > 255) { explicitUtf8 = true; return latin1; }
                    if (c >= 128) high = true;
                    bytes[i] = (byte)c;
                }
                // Pure ASCII needs no decoding.
                if (!high) return latin1;
                string utf8 = null;
                try { utf8 = Utf8Strict.GetString(bytes); } catch (DecoderFallbackException) { }
                if (sameAsScan)
                {
                    if (which == 0)
                    {
                        // A name that is the same under both charsets and not flagged as failed is
                        // kept as read, as explicit UTF-8.
                        if (idx < _failed.Count && !_failed[idx]) { explicitUtf8 = true; return latin1; }
                    }
                    else
                    {
                        // For a link target, valid UTF-8 wins; in a non-CP949 archive the text is
                        // otherwise kept as read.
                        if (utf8 != null) return utf8;
                        if (!Cp949) { explicitUtf8 = true; return latin1; }
                    }
                }
                // Example: bytes C3 A9 decode strictly as UTF-8 to 'é'. In a CP949 archive strict
                // CP949 is tried first, then UTF-8, then the ISO-8859-1 text.
                if (!Cp949) return utf8 ?? Encoding.UTF8.GetString(bytes);
                try { return Cp949Strict.GetString(bytes); } catch (DecoderFallbackException) { }
                return utf8 ?? latin1;
            }

            /// <summary>
            /// True only for text of bytes with at least one high byte that strict UTF-8 rejects; a
            /// char above 255 means the text is already Unicode.
            /// </summary>
            public static bool RawNotUtf8(string s)
            {
                var bytes = new byte[s.Length];
                bool high = false;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] > 255) return false;
                    if (s[i] >= 128) high = true;
                    bytes[i] = (byte)s[i];
                }
                if (!high) return false;
                try { Utf8Strict.GetString(bytes); return false; }
                catch (DecoderFallbackException) { return true; }
            }

            /// <summary>
            /// Order-sensitive 64-bit hash of the characters; the low bit is forced to 1, so 0
            /// stays reserved for null.
            /// </summary>
            static ulong Hash(string s)
            {
                if (s == null) return 0;
                ulong h = 14695981039346656037;
                foreach (char c in s)
                {
                    h ^= c;
                    h *= 1099511628211;
                }
                return h | 1;
            }
        }
    }
}
