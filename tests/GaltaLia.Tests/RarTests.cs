using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>Issue 6: encrypted RAR through RarCrypt, and RAR4 through the own engine.</summary>
    public class RarTests
    {
        /// <summary>What the window does: hands over the password when asked, and counts the asking.</summary>
        sealed class AskingUi : IExtractUi
        {
            readonly string[] _answers;
            public int Asked;
            public bool WrongBefore;
            public AskingUi(params string[] answers) { _answers = answers; }
            public string AskPassword(string archive, bool wrongBefore) { WrongBefore |= wrongBefore; return Asked < _answers.Length ? _answers[Asked++] : null; }
            public ConflictAction AskConflict(string target, out bool applyAll) { applyAll = false; return ConflictAction.Skip; }
            public void Warn(string message) { }
        }

        [Fact]
        public void Rar4EncryptedAsksForThePasswordAndFailsTheOtherOne()
        {
            using (var t = new TempDir())
            {
                var (code, output) = Run.Cli("-o", t["cli"], Run.Data("rar4_encrypted.rar"));
                Assert.Equal(1, code);
                Assert.Contains("암호 입력을 그만뒀습니다", output);
                var ui = new AskingUi("wrong", "password");
                var r = Run.Extract(Run.Data("rar4_encrypted.rar"), new ExtractOptions { DestRoot = t.Path }, ui);
                Assert.Equal(2, ui.Asked);
                Assert.True(ui.WrongBefore);
                foreach (var x in new[] { "a", "b", "c" })
                    Assert.Equal("This is from " + x + ".txt", File.ReadAllText(t["rar4_encrypted/" + x + ".txt"]).TrimEnd());
                Assert.StartsWith("d.txt", Assert.Single(r.Failed));
            }
        }

        [Theory]
        [InlineData("rar4_encrypted_filenames.rar", "password")]
        [InlineData("rar4_solid_encrypted.rar", "password")]
        [InlineData("rar4_solid_encrypted_filenames.rar", "password")]
        [InlineData("rar5_encrypted_filenames.rar", "password")]
        [InlineData("rar5_solid_encrypted.rar", "password")]
        [InlineData("rar5_solid_encrypted_filenames.rar", "password")]
        [InlineData("rar_encryption_data.rar", "12345678")]
        [InlineData("rar_encryption_header.rar", "12345678")]
        public void EncryptedLayoutsOpenWithTheirPasswordOnly(string name, string password)
        {
            using (var t = new TempDir())
            {
                var r = Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["ok"], Password = password });
                Assert.StartsWith("보따리 RAR 암호 풀기 + ", r.Engine);
                Assert.Empty(r.Failed);
                Assert.True(r.Files >= 2);
                foreach (var f in Directory.GetFiles(t["ok"], "*", SearchOption.AllDirectories))
                    Assert.Matches("^(This is from|data of) " + Path.GetFileName(f), File.ReadAllText(f));
                Assert.Throws<OperationCanceledException>(() => Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["bad"], Password = "wrong" }));
            }
        }

        [Fact]
        public void Rar5ReportsTheEntryOfAnotherPassword()
        {
            using (var t = new TempDir())
            {
                var r = Run.Extract(Run.Data("rar5_encrypted.rar"), new ExtractOptions { DestRoot = t.Path, Password = "password" });
                Assert.Equal("d.txt — 암호가 맞지 않습니다", Assert.Single(r.Failed));
                Assert.Equal("This is from b.txt", File.ReadAllText(t["rar5_encrypted/b.txt"]).TrimEnd());
            }
        }

        [Fact]
        public void OwnRar4EngineMatchesLibarchive()
        {
            using (var t = new TempDir())
            {
                foreach (var name in new[] { "rar.rar", "rar_compress_normal.rar", "rar_filter.rar", "rar_unicode.rar" })
                {
                    var own = Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["own/" + name], OwnRar = true });
                    Assert.Equal("보따리 RAR4 엔진", own.Engine);
                    Assert.Empty(own.Failed);
                    if (name != "rar_filter.rar") Assert.Contains(own.Warnings, w => w.StartsWith("바로 가기(심볼릭 링크)는 만들지 않음: "));
                    if (name == "rar_unicode.rar") continue;   // libarchive reads one name there as CP949 and fails it
                    Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["lib/" + name] });
                    Assert.Equal(Run.Tree(t["lib/" + name]), Run.Tree(t["own/" + name]));
                }
                Assert.True(File.Exists(t["own/rar_unicode.rar/rar_unicode/abcdefghijklmnopqrsテスト.txt"]));
                Assert.True(File.Exists(t["own/rar_unicode.rar/rar_unicode/表だよ/漢字長いファイル名long-filename-in-漢字.txt"]));
            }
        }

        [Fact]
        public void PipeCarriesDataAndStopsTheWriterWhenClosed()
        {
            var pipe = new BlockingPipe(16);
            var data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            var writer = Task.Run(() => { pipe.Write(data, 0, data.Length); pipe.Complete(null); });
            var got = new MemoryStream();
            pipe.CopyTo(got);
            writer.Wait();
            Assert.Equal(data, got.ToArray());

            var failing = new BlockingPipe(16);
            failing.Complete(new InvalidDataException("broken"));
            Assert.Equal(-1, failing.ReadByte());

            var closed = new BlockingPipe(16);
            var blocked = Task.Run(() => closed.Write(data, 0, data.Length));
            Thread.Sleep(100);
            closed.Dispose();
            Assert.IsType<OperationCanceledException>(Assert.Throws<AggregateException>(() => blocked.Wait()).InnerException);
        }
    }
}
