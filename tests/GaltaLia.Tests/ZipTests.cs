using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>Issue 4: the ZIP engine.</summary>
    public class ZipTests
    {
        /// <summary>A folder with a stored and a deflated file, a Korean name and an empty folder.</summary>
        static string Source(TempDir t)
        {
            Directory.CreateDirectory(t["src/빈 폴더"]);
            Directory.CreateDirectory(t["src/폴더"]);
            File.WriteAllText(t["src/s.txt"], "stored");
            File.WriteAllText(t["src/폴더/긴 글.txt"], string.Join("\n", Enumerable.Range(0, 3000)));
            // Six seconds is even, so the DOS time field, which counts in two-second steps, holds
            // it exactly.
            File.SetLastWriteTimeUtc(t["src/s.txt"], new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Utc));
            return t["src"];
        }

        [Fact]
        public void ZipMadeHereExtractsWithNamesSizesAndTimes()
        {
            using (var t = new TempDir())
            {
                // -fz: Zip64 end records and size fields; -n .txt: those stored, the rest deflated.
                Run.Tool(Source(t), "zip", "-qr", "-fz", "-n", ".txt", t["x.zip"], ".");
                var r = Run.Extract(t["x.zip"], new ExtractOptions { DestRoot = t["out"] });
                Assert.Equal("보따리 ZIP 엔진", r.Engine);
                Assert.Equal(Run.Tree(t["src"]), Run.Tree(t["out/x"]));
                Assert.True(Directory.Exists(t["out/x/빈 폴더"]));
                Assert.Equal(new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Utc), File.GetLastWriteTimeUtc(t["out/x/s.txt"]));
            }
        }

        [Fact]
        public void Cp949NamesWithoutTheUtf8FlagAreReadAsCp949()
        {
            using (var t = new TempDir())
            {
                // Names are written in CP949 without the UTF-8 flag.
                using (var z = new ZipArchive(File.Create(t["k.zip"]), ZipArchiveMode.Create, false, Encoding.GetEncoding(949)))
                    foreach (var n in new[] { "사진/여름.txt", "문서.txt" })
                        using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
                var info = ZipReader.TryOpen(t["k.zip"], false, null);
                Assert.Equal("CP949", info.NameEncodingName);
                Run.Extract(t["k.zip"], new ExtractOptions { DestRoot = t["out"] });
                Assert.Equal("사진/여름.txt", File.ReadAllText(t["out/k/사진/여름.txt"]));
                Assert.Equal("문서.txt", File.ReadAllText(t["out/k/문서.txt"]));
            }
        }

        [Fact]
        public void UnicodePathFieldNamesTheEntryWhenItMatchesTheRawName()
        {
            using (var t = new TempDir())
            {
                var raw = Encoding.ASCII.GetBytes("__.txt");
                var data = Encoding.ASCII.GetBytes("data");
                File.WriteAllBytes(t["u.zip"], OneEntryZip(raw, data, UnicodePath(Crc32.Update(0, raw, 0, raw.Length), "한글.txt")));
                var e = ZipReader.TryOpen(t["u.zip"], false, null).Entries.Single();
                Assert.True(e.NameFromExtra);
                Assert.Equal("한글.txt", e.Name);
                Run.Extract(t["u.zip"], new ExtractOptions { DestRoot = t["out"] });
                // A single entry lands directly in DestRoot, without a folder named after the
                // archive.
                Assert.Equal("data", File.ReadAllText(t["out/한글.txt"]));
                // A field written for another name (its CRC differs) is not believed.
                File.WriteAllBytes(t["v.zip"], OneEntryZip(raw, data, UnicodePath(1234, "한글.txt")));
                // CRC 1234 does not match the raw name, so the raw name stands.
                Assert.Equal("__.txt", ZipReader.TryOpen(t["v.zip"], false, null).Entries.Single().Name);
            }
        }

        static byte[] UnicodePath(uint crc, string name)
        {
            var u = Encoding.UTF8.GetBytes(name);
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // Info-ZIP Unicode Path field: tag 0x7075, then size = 1 version byte + 4 CRC bytes +
            // the name. The CRC is taken over the raw header name.
            w.Write((ushort)0x7075); w.Write((ushort)(5 + u.Length)); w.Write((byte)1); w.Write(crc); w.Write(u);
            return m.ToArray();
        }

        /// <summary>A stored one-entry ZIP whose central record carries the given extra field.</summary>
        static byte[] OneEntryZip(byte[] name, byte[] data, byte[] extra)
        {
            uint crc = Crc32.Update(0, data, 0, data.Length);
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(0x04034B50u); w.Write((ushort)10); w.Write((ushort)0); w.Write((ushort)0); w.Write(0x52210000u);
            // The local header carries no extra field, so the Unicode name can only come from the
            // central record.
            w.Write(crc); w.Write(data.Length); w.Write(data.Length); w.Write((ushort)name.Length); w.Write((ushort)0);
            w.Write(name); w.Write(data);
            long cd = m.Position;
            w.Write(0x02014B50u); w.Write((ushort)20); w.Write((ushort)10); w.Write((ushort)0); w.Write((ushort)0); w.Write(0x52210000u);
            w.Write(crc); w.Write(data.Length); w.Write(data.Length); w.Write((ushort)name.Length); w.Write((ushort)extra.Length);
            w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u);
            w.Write(name); w.Write(extra);
            long end = m.Position;
            // Disk numbers 0, one entry on this disk and in total, then the central directory's
            // size and offset, with no comment.
            w.Write(0x06054B50u); w.Write(0u); w.Write((ushort)1); w.Write((ushort)1); w.Write((uint)(end - cd)); w.Write((uint)cd); w.Write((ushort)0);
            return m.ToArray();
        }

        [Fact]
        public void TraditionalAndAesPasswordsOpenAndWrongOnesAreRefused()
        {
            using (var t = new TempDir())
            {
                Source(t);
                Run.Tool(t["src"], "zip", "-qr", "-P", "pass word", t["trad.zip"], ".");
                Run.Tool(t["src"], "7z", "a", "-tzip", "-mem=AES256", "-ppass word", t["aes.zip"], ".");
                foreach (var arc in new[] { "trad", "aes" })
                {
                    var (code, output) = Run.Cli("-p", "pass word", "-o", t["ok"], t[arc + ".zip"]);
                    // The CLI output becomes the failure message.
                    Assert.True(code == 0, output);
                    Assert.Equal(Run.Tree(t["src"]), Run.Tree(t["ok/" + arc]));
                    (code, output) = Run.Cli("-p", "nope", "-o", t["bad"], t[arc + ".zip"]);
                    Assert.Equal(1, code);
                    Assert.Contains("암호", output);
                }
                // Wrong passwords must leave nothing behind in the target.
                Assert.False(Directory.Exists(t["bad"]) && Directory.EnumerateFileSystemEntries(t["bad"]).Any());
            }
        }

        [Fact]
        public void DamagedEntryIsReportedAndTheOthersExtracted()
        {
            using (var t = new TempDir())
            {
                using (var z = new ZipArchive(File.Create(t["d.zip"]), ZipArchiveMode.Create))
                    foreach (var n in new[] { "a.txt", "b.txt", "c.txt" })
                        using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(string.Concat(Enumerable.Repeat(n + " some text ", 50)));
                var bytes = File.ReadAllBytes(t["d.zip"]);
                var e = ZipReader.TryOpen(t["d.zip"], false, null).Entries.Single(x => x.Name == "b.txt");
                // 30 fixed bytes + 5 name bytes + 3 lands inside b.txt's deflated data. This holds
                // only while that local header has no extra field.
                bytes[e.LocalHeaderOffset + 30 + 5 + 3] ^= 0x55;
                File.WriteAllBytes(t["d.zip"], bytes);
                var r = Run.Extract(t["d.zip"], new ExtractOptions { DestRoot = t["out"] });
                Assert.Single(r.Failed);
                Assert.StartsWith("b.txt", r.Failed[0]);
                Assert.True(File.Exists(t["out/d/a.txt"]) && File.Exists(t["out/d/c.txt"]));
            }
        }

        [Fact]
        public void OverlappingEntriesAreMarkedOnlyBySalvage()
        {
            using (var t = new TempDir())
            {
                using (var z = new ZipArchive(File.Create(t["o.zip"]), ZipArchiveMode.Create))
                    foreach (var n in new[] { "a.txt", "b.txt" })
                        using (var w = new StreamWriter(z.CreateEntry(n, CompressionLevel.NoCompression).Open())) w.Write(n);
                var bytes = File.ReadAllBytes(t["o.zip"]);
                var info = ZipReader.TryOpen(t["o.zip"], false, null);
                // Make a.txt claim more data than lies before b.txt's header, in both its headers.
                long cd = bytes.Length - 22 - 2 * (46 + 5);
                // a.txt is the first entry, so offset 18 is its local compressed size; cd + 20 is
                // the same field in its central record.
                BitConverter.GetBytes(200u).CopyTo(bytes, 18);
                BitConverter.GetBytes(200u).CopyTo(bytes, (int)cd + 20);
                File.WriteAllBytes(t["o.zip"], bytes);
                // Strict opening rejects overlapping entries outright. Salvage marks only the
                // entry that reaches too far.
                Assert.Throws<InvalidDataException>(() => ZipReader.TryOpen(t["o.zip"], false, null));
                var salvage = ZipReader.TryOpen(t["o.zip"], true, null);
                Assert.NotNull(salvage.Entries.Single(x => x.Name == "a.txt").Damage);
                Assert.Null(salvage.Entries.Single(x => x.Name == "b.txt").Damage);
            }
        }

        [Fact]
        public void UnsafeEntrySkippedAndCaseTwinsBothLand()
        {
            using (var t = new TempDir())
            {
                using (var z = new ZipArchive(File.Create(t["c.zip"]), ZipArchiveMode.Create))
                    foreach (var n in new[] { "../x.txt", "Read.me", "READ.ME" })
                        using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
                var r = Run.Extract(t["c.zip"], new ExtractOptions { DestRoot = t["out"] });
                // The entry climbing out with ../ is the one skipped.
                Assert.Equal(1, r.Skipped);
                Assert.False(File.Exists(t["x.txt"]));
                // Case twins are kept apart by renaming the second. Ordinal order puts 'E' (0x45)
                // before 'e' (0x65).
                Assert.Equal(new[] { "READ (2).ME", "Read.me" }, Directory.GetFiles(t["out/c"]).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void SplitZipExtractsAsOneArchive()
        {
            using (var t = new TempDir())
            {
                Source(t);
                Run.Tool(t["src"], "zip", "-qr", t["whole.zip"], ".");
                var bytes = File.ReadAllBytes(t["whole.zip"]);
                // Cut at half the length, so the central directory sits wholly in the second part.
                File.WriteAllBytes(t["x.zip.001"], bytes.Take(bytes.Length / 2).ToArray());
                File.WriteAllBytes(t["x.zip.002"], bytes.Skip(bytes.Length / 2).ToArray());
                // Opening the second part still finds the first; the output folder takes its name
                // from x.zip.
                var r = Run.Extract(t["x.zip.002"], new ExtractOptions { DestRoot = t["out"] });
                Assert.Empty(r.Failed);
                Assert.Equal(Run.Tree(t["src"]), Run.Tree(t["out/x"]));
            }
        }
    }
}
