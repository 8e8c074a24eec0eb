using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static GaltaLia.Tests.AeWriter;

namespace GaltaLia.Tests
{
    /// <summary>Issue 3: files, paths, split sets and the command line, through an ALZ archive.</summary>
    public class FilesTests
    {
        /// <summary>
        /// Writes the archive AeWriter builds into the test folder and returns its path, ready to
        /// hand to the CLI.
        /// </summary>
        static string Alz(TempDir t, string name, params Item[] items)
        {
            var p = t[name];
            System.IO.File.WriteAllBytes(p, AeWriter.Alz(items));
            return p;
        }

        [Fact]
        public void SmartFolderAndHereModesPlaceTheFiles()
        {
            using (var t = new TempDir())
            {
                // "one" holds a single top folder and "many" holds loose entries. With no mode
                // flag, one's files land beside the archive as top/a.txt, and many's go into a
                // folder named after the archive.
                var one = Alz(t, "one.alz", Folder("top/"), AeWriter.File("top/a.txt", "A"));
                var many = Alz(t, "many.alz", AeWriter.File("a.txt", "A"), AeWriter.File("sub/b.txt", "B"));
                var first = Run.Cli(one);
                Assert.True(first.code == 0, first.output);
                Assert.Equal("A", System.IO.File.ReadAllText(t["top/a.txt"]));
                var (code, output) = Run.Cli(many);
                Assert.Equal(0, code);
                Assert.Contains("파일 2개", output);
                Assert.Equal("B", System.IO.File.ReadAllText(t["many/sub/b.txt"]));
                // --folder adds the archive-name folder even when there is a single top folder, so
                // top/ ends up under f/one.
                Assert.Equal(0, Run.Cli("--folder", "-o", t["f"], one).code);
                Assert.True(System.IO.File.Exists(t["f/one/top/a.txt"]));
                // --here never adds a folder, even for loose entries.
                Assert.Equal(0, Run.Cli("--here", "-o", t["h"], many).code);
                Assert.True(System.IO.File.Exists(t["h/a.txt"]) && System.IO.File.Exists(t["h/sub/b.txt"]));
                // Only staging folders are hidden, and none is left behind.
                Assert.Empty(Directory.GetDirectories(t.Path, ".보따리-*"));
            }
        }

        [Fact]
        public void ConflictPoliciesSkipOverwriteAndRename()
        {
            using (var t = new TempDir())
            {
                // With no policy flag, an existing file is skipped and counted, and "old" stays.
                var arc = Alz(t, "x.alz", AeWriter.File("a.txt", "new"));
                System.IO.File.WriteAllText(t["a.txt"], "old");
                var (code, output) = Run.Cli("--here", arc);
                Assert.Equal(0, code);
                Assert.Contains("건너뜀 1개", output);
                Assert.Equal("old", System.IO.File.ReadAllText(t["a.txt"]));
                // Rename starts at "(2)", so the copy is "a (2).txt".
                Assert.Equal(0, Run.Cli("--here", "--rename", arc).code);
                Assert.Equal("new", System.IO.File.ReadAllText(t["a (2).txt"]));
                // --skip after a rename must not make a third copy.
                Assert.Equal(0, Run.Cli("--here", "--skip", arc).code);
                Assert.False(System.IO.File.Exists(t["a (3).txt"]));
                Assert.Equal(0, Run.Cli("--here", "--overwrite", arc).code);
                Assert.Equal("new", System.IO.File.ReadAllText(t["a.txt"]));
            }
        }

        [Fact]
        public void UnsafeNamesAreSkippedAndTimesKept()
        {
            using (var t = new TempDir())
            {
                // A parent escape and a drive-rooted name are both reported and skipped, yet the
                // run still exits 0.
                var arc = Alz(t, "x.alz", AeWriter.File("../evil.txt", "E"), AeWriter.File(@"C:\x", "X"), AeWriter.File("ok.txt", "K"));
                var (code, output) = Run.Cli("-o", t["out"], arc);
                Assert.Equal(0, code);
                Assert.Contains("위험한 경로라 건너뜀: ../evil.txt", output);
                Assert.Contains(@"위험한 경로라 건너뜀: C:\x", output);
                Assert.False(System.IO.File.Exists(t["evil.txt"]));
                // Only the safe entry exists in out; the skipped ones leave nothing, not even a
                // folder.
                Assert.Equal(new[] { "ok.txt" }, Directory.GetFileSystemEntries(t["out"]).Select(Path.GetFileName));
                // This is Item.Local's default. It goes through the 2-second DOS time and back as
                // local time, and comes out exact because the seconds are even.
                Assert.Equal(new DateTime(2021, 5, 17, 10, 20, 30), System.IO.File.GetLastWriteTime(t["out/ok.txt"]));
            }
        }

        [Fact]
        public void NothingIsWrittenThroughALinkInTheOutputFolder()
        {
            using (var t = new TempDir())
            {
                Directory.CreateDirectory(t["elsewhere"]);
                Directory.CreateDirectory(t["out"]);
                // "sub" inside out links to elsewhere, so an entry under sub/ would be written
                // outside out if followed.
                Run.Tool(t["out"], "ln", "-s", t["elsewhere"], "sub");
                var arc = Alz(t, "x.alz", AeWriter.File("sub/a.txt", "A"), AeWriter.File("b.txt", "B"));
                var (code, output) = Run.Cli("--here", "-o", t["out"], arc);
                // The linked entry fails and the run returns 1, but b.txt is still written.
                Assert.Equal(1, code);
                Assert.Contains("sub/a.txt — 대상 폴더 안의 연결(정션·링크)을 거쳐 쓰지 않음", output);
                Assert.Empty(Directory.GetFiles(t["elsewhere"]));
                Assert.Equal("B", System.IO.File.ReadAllText(t["out/b.txt"]));
            }
        }

        [Fact]
        public void ZoneMarkIsCopiedUnlessTurnedOff()
        {
            using (var t = new TempDir())
            {
                var arc = Alz(t, "x.alz", AeWriter.File("a.txt", "A"), AeWriter.File("b.txt", "B"));
                // The archive gets a zone record; extracted files carry the same text unless
                // --no-zone is given.
                Native.WriteZone(arc, "[ZoneTransfer]\r\nZoneId=3\r\n");
                Assert.Equal(0, Run.Cli("-o", t["z"], arc).code);
                Assert.Equal("[ZoneTransfer]\r\nZoneId=3\r\n", Native.ReadZone(t["z/x/b.txt"]));
                Assert.Equal(0, Run.Cli("--no-zone", "-o", t["n"], arc).code);
                Assert.Null(Native.ReadZone(t["n/x/a.txt"]));
            }
        }

        [Fact]
        public void SplitAlzExtractsFromItsFirstPart()
        {
            using (var t = new TempDir())
            {
                // The 300-byte entry alone makes the archive longer than 200 bytes, so all three
                // parts get data.
                var bytes = AeWriter.Alz(new[] { AeWriter.File("a.txt", new string('a', 300)), AeWriter.File("b.txt", "B") });
                // The first part keeps the .alz name and the rest follow as .a00, .a01. Only the
                // first is passed to the CLI.
                System.IO.File.WriteAllBytes(t["s.alz"], bytes.Take(100).ToArray());
                System.IO.File.WriteAllBytes(t["s.a00"], bytes.Skip(100).Take(100).ToArray());
                System.IO.File.WriteAllBytes(t["s.a01"], bytes.Skip(200).ToArray());
                var (code, output) = Run.Cli("-o", t["o"], t["s.alz"]);
                Assert.True(code == 0, output);
                Assert.Equal(new string('a', 300), System.IO.File.ReadAllText(t["o/s/a.txt"]));
            }
        }

        [Fact]
        public void TestRunWritesNothingAndUsageErrorsExitTwo()
        {
            using (var t = new TempDir())
            {
                var arc = Alz(t, "x.alz", AeWriter.File("a.txt", "A"));
                var (code, output) = Run.Cli("--test", arc);
                Assert.Equal(0, code);
                Assert.Contains("파일 1개", output);
                // --test leaves nothing but the archive in the folder.
                Assert.Equal(new[] { arc }, Directory.GetFileSystemEntries(t.Path));
                // Usage errors exit 2: a missing archive, no archive at all, and an unknown flag.
                Assert.Equal(2, Run.Cli(t["missing.alz"]).code);
                Assert.Equal(2, Run.Cli("--here").code);
                Assert.Equal(2, Run.Cli("--bogus", arc).code);
            }
        }

        [Fact]
        public void NumberedSetsAreFoundFromAnyPart()
        {
            using (var t = new TempDir())
            {
                // y.7z.003 is shorter than the others (5 bytes against 10), so it reads as the
                // last part.
                foreach (var n in new[] { "x.zip.001", "x.zip.002", "y.7z.001", "y.7z.002", "y.7z.003", "r.part1.rar", "r.part2.rar" })
                    System.IO.File.WriteAllBytes(t[n], new byte[n.StartsWith("y.7z.003") ? 5 : 10]);
                Assert.Equal(new[] { "x.zip.001", "x.zip.002" }, Volumes.Numbered(t["x.zip.002"]).Select(v => Path.GetFileName(v.Path)));
                Assert.Equal(3, Volumes.Numbered(t["y.7z.002"]).Count);
                Assert.Equal(new[] { "r.part1.rar", "r.part2.rar" }, Volumes.Numbered(t["r.part2.rar"]).Select(v => Path.GetFileName(v.Path)));
                // A name with no part number is not a numbered set.
                Assert.Null(Volumes.Numbered(t["x.zip"]));
                // Equal sizes to the end: the next part may be missing; a short last part ends the set.
                Assert.Equal("x.zip.003", Volumes.MaybeMissingNext(Volumes.Numbered(t["x.zip.001"])));
                // The guessed next name keeps the set's own numbering form.
                Assert.Equal("r.part3.rar", Volumes.MaybeMissingNext(Volumes.Numbered(t["r.part1.rar"])));
                Assert.Null(Volumes.MaybeMissingNext(Volumes.Numbered(t["y.7z.001"])));
            }
        }

        [Fact]
        public void SafeRelativeRules()
        {
            // Separators become backslashes, and "." and empty segments are dropped.
            Assert.Equal(@"a\b.txt", PathGuard.ToSafeRelative("./a//b.txt"));
            // Characters not allowed in Windows names become "_".
            Assert.Equal(@"dir\x_y_.txt", PathGuard.ToSafeRelative("dir/x:y?.txt"));
            // Trailing dots and spaces are trimmed from a segment, so the ".." inside this one is
            // not a parent step.
            Assert.Equal("trail", PathGuard.ToSafeRelative("trail. .. /"));
            // Decomposed Hangul jamo are composed into one syllable.
            Assert.Equal("\uD55C", PathGuard.ToSafeRelative("\u1112\u1161\u11AB"));
            // Each of these gives null: parent escapes, rooted and drive paths (also
            // drive-relative), device names in any case or with an extension, and names that
            // reduce to nothing.
            foreach (var bad in new[] { "../x", "a/../../x", "/etc/passwd", @"\x", @"C:\x", "C:x", "con", "dir/NUL.txt", "LPT1", "", "/" })
                Assert.Null(PathGuard.ToSafeRelative(bad));
            // A name that reduces to the root is told apart from an unsafe one.
            Assert.True(PathGuard.IsRootOnly("./"));
            Assert.True(PathGuard.IsRootOnly(@"C:\"));
            Assert.False(PathGuard.IsRootOnly("../x"));
            // An over-long name is cut to 255 characters, and the extension is kept.
            Assert.Equal(255, PathGuard.ToSafeRelative(new string('n', 300) + ".txt").Length);
            Assert.EndsWith(".txt", PathGuard.ToSafeRelative(new string('n', 300) + ".txt"));
            // ForceLong adds the long prefix, using the UNC form for shares. Unprefix undoes it.
            // Non-Windows paths are left as they are, and Long leaves short paths alone.
            Assert.Equal(@"\\?\C:\a", PathGuard.ForceLong(@"C:\a"));
            Assert.Equal(@"\\?\UNC\srv\s\a", PathGuard.ForceLong(@"\\srv\s\a"));
            Assert.Equal(@"\\srv\s\a", PathGuard.Unprefix(@"\\?\UNC\srv\s\a"));
            Assert.Equal("/tmp/a", PathGuard.ForceLong("/tmp/a"));
            Assert.Equal(@"C:\short", PathGuard.Long(@"C:\short"));
        }

        [Fact]
        public void BaseNameDropsExtensionsAndPartNumbers()
        {
            // All extensions are dropped (.tar.gz too), as are part numbers and trailing dots and
            // spaces. A device name falls back to a fixed name.
            Assert.Equal("photos", Extractor.BaseName("/x/photos.tar.gz"));
            Assert.Equal("data", Extractor.BaseName("/x/data.7z.001"));
            Assert.Equal("set", Extractor.BaseName("/x/set.part01.rar"));
            Assert.Equal("a b", Extractor.BaseName("/x/a b. .zip"));
            Assert.Equal("보따리", Extractor.BaseName("/x/con.zip"));
        }

        [Fact]
        public void VolumeStreamSeeksAcrossParts()
        {
            using (var t = new TempDir())
            {
                var parts = new List<VolumePart>();
                for (int i = 0; i < 3; i++)
                {
                    var p = t["p" + i];
                    // The parts hold offsets 0–3, 4–7 and 8–9, each byte equal to its offset in
                    // the whole set: 10 bytes in all.
                    System.IO.File.WriteAllBytes(p, Enumerable.Range(i * 4, i == 2 ? 2 : 4).Select(b => (byte)b).ToArray());
                    parts.Add(new VolumePart { Path = p, Length = new FileInfo(p).Length });
                }
                using (var s = new VolumeStream(parts))
                {
                    Assert.Equal(10, s.Length);
                    s.Position = 3;
                    var buf = new byte[10];
                    // From offset 3 there are 7 bytes left, read across both part boundaries.
                    Assert.Equal(7, SevenZip.ReadUpTo(s, buf));
                    Assert.Equal(new byte[] { 3, 4, 5, 6, 7, 8, 9 }, buf.Take(7));
                    // End − 6 = offset 4, whose byte is 4.
                    s.Seek(-6, SeekOrigin.End);
                    Assert.Equal(4, s.ReadByte());
                    // A 3-byte window starting at offset 5 of the volume stream.
                    using (var sub = new SubStream(s, 5, 3))
                    {
                        Assert.Equal(3, SevenZip.ReadUpTo(sub, buf));
                        Assert.Equal(new byte[] { 5, 6, 7 }, buf.Take(3));
                    }
                }
            }
        }
    }
}
