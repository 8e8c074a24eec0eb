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
            File.SetLastWriteTimeUtc(t["src/s.txt"], new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Utc));
            return t["src"];
        }

        [Fact]
        public void ZipMadeHereExtractsWithNamesSizesAndTimes()
        {
            using (var t = new TempDir())
            {
                Run.Tool(Source(t), "zip", "-qr", "-n", ".txt", t["x.zip"], ".");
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
                    Assert.True(code == 0, output);
                    Assert.Equal(Run.Tree(t["src"]), Run.Tree(t["ok/" + arc]));
                    (code, output) = Run.Cli("-p", "nope", "-o", t["bad"], t[arc + ".zip"]);
                    Assert.Equal(1, code);
                    Assert.Contains("암호", output);
                }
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
                BitConverter.GetBytes(200u).CopyTo(bytes, 18);
                BitConverter.GetBytes(200u).CopyTo(bytes, (int)cd + 20);
                File.WriteAllBytes(t["o.zip"], bytes);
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
                Assert.Equal(1, r.Skipped);
                Assert.False(File.Exists(t["x.txt"]));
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
                File.WriteAllBytes(t["x.zip.001"], bytes.Take(bytes.Length / 2).ToArray());
                File.WriteAllBytes(t["x.zip.002"], bytes.Skip(bytes.Length / 2).ToArray());
                var r = Run.Extract(t["x.zip.002"], new ExtractOptions { DestRoot = t["out"] });
                Assert.Empty(r.Failed);
                Assert.Equal(Run.Tree(t["src"]), Run.Tree(t["out/x"]));
            }
        }
    }
}
