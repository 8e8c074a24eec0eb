using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>Issue 5: everything libarchive reads.</summary>
    public class LibArchiveTests
    {
        static void Source(TempDir t)
        {
            Directory.CreateDirectory(t["src/d"]);
            File.WriteAllText(t["src/d/1.txt"], "one");
            File.WriteAllText(t["src/d/한글 이름.txt"], "한글");
            File.SetLastWriteTimeUtc(t["src/d/1.txt"], new DateTime(2019, 8, 7, 6, 5, 4, DateTimeKind.Utc));
            // A hard link and a symbolic link, to check how each is extracted.
            Run.Tool(t["src"], "ln", "d/1.txt", "hard.txt");
            Run.Tool(t["src"], "ln", "-s", "d/1.txt", "link");
        }

        [Fact]
        public void TarFamilyMadeHereExtracts()
        {
            using (var t = new TempDir())
            {
                Source(t);
                // The zstd flags hold a space, so the command goes through sh to split them.
                var made = new[] { ("a.tar", "-cf"), ("a.tar.gz", "-czf"), ("a.tar.bz2", "-cjf"), ("a.tar.xz", "-cJf"), ("a.tar.zst", "--zstd -cf"), ("a.cpio", "--format cpio -cf"), ("a.iso", "--format iso9660 -cf") };
                var expected = Run.Tree(t["src"]);
                // The symbolic link is not created, so it is not expected. hard.txt is expected as
                // a full copy.
                expected.Remove("link");
                foreach (var (name, flags) in made)
                {
                    // Archives are written beside src and named a.*, so every one extracts into a
                    // folder "a".
                    Run.Tool(t["src"], "sh", "-c", "bsdtar " + flags + " ../" + name + " d hard.txt link");
                    var r = Run.Extract(t[name], new ExtractOptions { DestRoot = t["out-" + name] });
                    Assert.StartsWith("Windows libarchive (", r.Engine);
                    Assert.Empty(r.Failed);
                    Assert.Contains("바로 가기(심볼릭 링크)는 만들지 않음: link", r.Warnings);
                    string root = t["out-" + name + "/a"];
                    Assert.Equal(expected, Run.Tree(root));
                    Assert.Equal(new DateTime(2019, 8, 7, 6, 5, 4, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(root, "d/1.txt")));
                    // The hard link is a copy of its own: writing one leaves the other.
                    File.WriteAllText(Path.Combine(root, "hard.txt"), "changed");
                    Assert.Equal("one", File.ReadAllText(Path.Combine(root, "d/1.txt")));
                }
            }
        }

        [Fact]
        public void TarNamesInCp949AndUtf8BothComeOutRight()
        {
            using (var t = new TempDir())
            {
                foreach (var enc in new[] { "cp949", "utf-8" })
                {
                    // Python writes GNU tar names in the given encoding; each file's content is
                    // its own name in UTF-8.
                    Run.Tool(t.Path, "python3", "-c",
                        "import tarfile,io\n" +
                        "with tarfile.open('" + enc + ".tar','w',format=tarfile.GNU_FORMAT,encoding='" + enc + "') as t:\n" +
                        " for n in ('사진/여름.txt','문서.txt'):\n" +
                        "  d=n.encode(); i=tarfile.TarInfo(n); i.size=len(d); t.addfile(i, io.BytesIO(d))\n");
                    Run.Extract(t[enc + ".tar"], new ExtractOptions { DestRoot = t["out"] });
                    // Both encodings must give the same names.
                    Assert.Equal("사진/여름.txt", File.ReadAllText(t["out/" + enc + "/사진/여름.txt"]));
                    Assert.Equal("문서.txt", File.ReadAllText(t["out/" + enc + "/문서.txt"]));
                }
            }
        }

        [Fact]
        public void BareCompressedFileExtractsUnderItsOwnName()
        {
            using (var t = new TempDir())
            {
                string text = string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog.\n", 200));
                foreach (var (tool, ext) in new[] { ("gzip", ".gz"), ("bzip2", ".bz2"), ("xz", ".xz") })
                {
                    File.WriteAllText(t["file.txt"], text);
                    // -k keeps the input, which is deleted next, so the output name can only come
                    // from the extraction.
                    Run.Tool(t.Path, tool, "-k", "file.txt");
                    File.Delete(t["file.txt"]);
                    var r = Run.Extract(t["file.txt" + ext], new ExtractOptions { DestRoot = t["out" + ext] });
                    // A bare compressed file comes out as its name minus the extension, with no
                    // folder.
                    Assert.Equal(t["out" + ext + "/file.txt"], r.OutputPath);
                    Assert.Equal(text, File.ReadAllText(r.OutputPath));
                }
            }
        }

        [Fact]
        public void CorruptGzipIsRefusedBeforeAnythingIsWritten()
        {
            using (var t = new TempDir())
            {
                File.WriteAllText(t["file.txt"], string.Concat(Enumerable.Repeat("some text\n", 500)));
                Run.Tool(t.Path, "gzip", "file.txt");
                var b = File.ReadAllBytes(t["file.txt.gz"]);
                // In a gzip file the last 8 bytes are CRC32 then size. This flips the first CRC
                // byte and leaves the data intact.
                b[b.Length - 8] ^= 0xFF;
                File.WriteAllBytes(t["file.txt.gz"], b);
                Directory.CreateDirectory(t["out"]);
                var e = Assert.Throws<InvalidDataException>(() => Run.Extract(t["file.txt.gz"], new ExtractOptions { DestRoot = t["out"] }));
                Assert.Contains("gzip 확인 값(CRC)", e.Message);
                // The check happens before writing, so out stays empty.
                Assert.Empty(Directory.EnumerateFileSystemEntries(t["out"]));
            }
        }

        [Fact]
        public void Plain7zAndRarGoThroughLibarchive()
        {
            using (var t = new TempDir())
            {
                var r = Run.Extract(Run.Data("7z_lzma1.7z"), new ExtractOptions { DestRoot = t["7z"] });
                Assert.Equal("Windows libarchive (7-Zip)", r.Engine);
                Assert.Equal(1, r.Files);
                r = Run.Extract(Run.Data("rar.rar"), new ExtractOptions { DestRoot = t["rar"] });
                Assert.Equal("Windows libarchive (RAR)", r.Engine);
                // The output folder is named after the archive, hence rar/rar.
                Assert.Equal(20, new FileInfo(t["rar/rar/test.txt"]).Length);
                r = Run.Extract(Run.Data("rar5_compressed.rar"), new ExtractOptions { DestRoot = t["rar5"] });
                Assert.Equal("Windows libarchive (RAR5)", r.Engine);
                Assert.Empty(r.Failed);
            }
        }

        [Fact]
        public void RarVolumeSetOpensAsOneFromAnyPart()
        {
            using (var t = new TempDir())
            {
                // Given only the third part, the whole set is found and opened.
                var r = Run.Extract(Run.Data("rar_multivolume.part0003.rar"), new ExtractOptions { DestRoot = t.Path });
                Assert.Equal("Windows libarchive (RAR)", r.Engine);
                // The big first file runs through all four parts; the rest lie in the last one.
                Assert.Equal(20111, new FileInfo(t["rar_multivolume/testdir/LibarchiveAddingTest.html"]).Length);
                Assert.Equal(20111, new FileInfo(t["rar_multivolume/LibarchiveAddingTest.html"]).Length);
            }
        }
    }
}
