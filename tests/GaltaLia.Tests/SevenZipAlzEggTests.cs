using System;
using System.IO;
using System.Linq;
using Xunit;


namespace GaltaLia.Tests
{
    /// <summary>Issue 7: the own 7z engine, and ALZ/EGG with their methods and encryption.</summary>
    public class SevenZipAlzEggTests
    {
        [Fact]
        public void PpmdAndEncrypted7zTakeTheOwnEngine()
        {
            using (var t = new TempDir())
            {
                // No Own7z flag: PPMd reaches the own engine by default.
                var r = Run.Extract(Run.Data("7z_ppmd.7z"), new ExtractOptions { DestRoot = t["p"] });
                Assert.Equal("보따리 7Z 엔진", r.Engine);
                Assert.Equal(102400, new FileInfo(t["p/ppmd_test.txt"]).Length);
                foreach (var name in new[] { "7z_encryption.7z", "7z_encryption_header.7z" })
                {
                    r = Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t[name], Password = "12345678" });
                    Assert.Equal("보따리 7Z 엔진", r.Engine);
                    Assert.Empty(r.Failed);
                    Assert.Equal(4, new FileInfo(t[name + "/bar.txt"]).Length);
                    // One character short of the right password; it must cancel the whole run.
                    Assert.Throws<OperationCanceledException>(() => Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["bad"], Password = "1234567" }));
                }
            }
        }

        [Theory]
        [InlineData("7z_copy.7z")]
        [InlineData("7z_deflate.7z")]
        [InlineData("7z_bzip2.7z")]
        [InlineData("7z_lzma1.7z")]
        [InlineData("7z_bcj_lzma2.7z")]
        [InlineData("7z_bcj2_lzma2_1.7z")]
        [InlineData("7z_delta_lzma2.7z")]
        [InlineData("7z_lzma2_arm.7z")]
        [InlineData("7z_lzma2_arm64.7z")]
        public void EveryCoderChainDecodesWithItsCrc(string name)
        {
            using (var t = new TempDir())
            {
                // Own7z forces the own engine even where another engine could take the method.
                var r = Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t.Path, Own7z = true, Mode = ExtractMode.Folder });
                Assert.Equal("보따리 7Z 엔진", r.Engine);
                // No failures means every entry passed its CRC check.
                Assert.Empty(r.Failed);
                Assert.True(r.Files >= 1 && r.Bytes > 0);
            }
        }

        [Fact]
        public void SevenZipArchivesMadeHereExtract()
        {
            using (var t = new TempDir())
            {
                Directory.CreateDirectory(t["src/d"]);
                File.WriteAllText(t["src/a.txt"], string.Concat(Enumerable.Repeat("alpha beta gamma ", 400)));
                File.WriteAllText(t["src/d/한글.txt"], "안녕하세요");
                // The same password goes to all three runs; only he.7z, whose headers are
                // encrypted, needs it.
                foreach (var (arc, args) in new[] { ("lzma2.7z", "-m0=lzma2"), ("ppmd.7z", "-m0=ppmd"), ("he.7z", "-mhe=on -psecret") })
                {
                    Run.Tool(t["src"], "sh", "-c", "7z a " + args + " ../" + arc + " . >/dev/null");
                    var r = Run.Extract(t[arc], new ExtractOptions { DestRoot = t["out"], Own7z = true, Password = "secret" });
                    Assert.Equal("보따리 7Z 엔진", r.Engine);
                    // OutputPath is compared because the output folder's name comes from each
                    // archive.
                    Assert.Equal(Run.Tree(t["src"]), Run.Tree(r.OutputPath));
                }
            }
        }

        [Fact]
        public void DamagedPpmdFailsItsEntryAndFreesTheModel()
        {
            using (var t = new TempDir())
            {
                // 7z shrinks the model to fit a small file: 4 MB of text keeps its 64 MB.
                File.WriteAllText(t["a.txt"], string.Concat(Enumerable.Repeat("alpha beta gamma ", 250000)));
                // mem=64m together with the 4 MB input keeps the large model.
                Run.Tool(t.Path, "7z", "a", "-m0=PPMd:mem=64m", "p.7z", "a.txt");
                var b = File.ReadAllBytes(t["p.7z"]);
                // The 32-byte signature header places the packed stream at offset 32.
                b[32] = 0xFF;                                       // the range coder's leading zero
                File.WriteAllBytes(t["p.7z"], b);
                long before = GC.GetTotalMemory(true);
                Assert.StartsWith("a.txt", Assert.Single(Run.Extract(t["p.7z"], new ExtractOptions { DestRoot = t["out"] }).Failed));
                // Growth must stay under 32 MiB (33,554,432 bytes), half the model, so the failed
                // entry's model must have been released.
                Assert.True(GC.GetTotalMemory(true) - before < 32 << 20);
            }
        }

        [Fact]
        public void AlzDeflatedAndZipCryptoEntriesExtract()
        {
            using (var t = new TempDir())
            {
                var items = new[] { AeWriter.File("글/a.txt", string.Concat(Enumerable.Repeat("deflate me ", 100))), AeWriter.File("b.txt", "B") };
                File.WriteAllBytes(t["d.alz"], AeWriter.Alz(items, method: 2));
                File.WriteAllBytes(t["e.alz"], AeWriter.Alz(items, method: 2, password: "비밀"));
                var r = Run.Extract(t["d.alz"], new ExtractOptions { DestRoot = t["d"] });
                Assert.Equal("보따리 ALZ 엔진", r.Engine);
                // The extra d/ is the folder named after the archive.
                Assert.Equal(Encoding(items[0]), File.ReadAllText(t["d/d/글/a.txt"]));
                r = Run.Extract(t["e.alz"], new ExtractOptions { DestRoot = t["e"], Password = "비밀" });
                Assert.Empty(r.Failed);
                Assert.Equal("B", File.ReadAllText(t["e/e/b.txt"]));
                Assert.Throws<OperationCanceledException>(() => Run.Extract(t["e.alz"], new ExtractOptions { DestRoot = t["x"], Password = "틀림" }));
            }
        }

        /// <summary>
        /// Fully qualified because this method's name hides the Encoding type inside the class.
        /// </summary>
        static string Encoding(AeWriter.Item i) => System.Text.Encoding.UTF8.GetString(i.Data);

        [Fact]
        public void EggAesSolidAndBzip2Extract()
        {
            using (var t = new TempDir())
            {
                var items = new[] { AeWriter.File("폴더/a.txt", string.Concat(Enumerable.Repeat("egg data ", 300))), AeWriter.File("b.txt", "BBB") };
                File.WriteAllBytes(t["aes.egg"], AeWriter.Egg(items, aes256Password: "pw"));
                File.WriteAllBytes(t["solid.egg"], AeWriter.Egg(items, solid: true));
                File.WriteAllBytes(t["bz.egg"], AeWriter.Egg(items, method: 2));
                foreach (var (name, pw) in new[] { ("aes", "pw"), ("solid", null), ("bz", null) })
                {
                    var r = Run.Extract(t[name + ".egg"], new ExtractOptions { DestRoot = t["out"], Password = pw });
                    Assert.Equal("보따리 EGG 엔진", r.Engine);
                    Assert.Empty(r.Failed);
                    Assert.Equal(Encoding(items[0]), File.ReadAllText(t["out/" + name + "/폴더/a.txt"]));
                    Assert.Equal("BBB", File.ReadAllText(t["out/" + name + "/b.txt"]));
                    // The entry's local modification time must be restored exactly.
                    Assert.Equal(items[1].Local, File.GetLastWriteTime(t["out/" + name + "/b.txt"]));
                }
                Assert.Throws<OperationCanceledException>(() => Run.Extract(t["aes.egg"], new ExtractOptions { DestRoot = t["x"], Password = "wrong" }));
            }
        }
    }
}
