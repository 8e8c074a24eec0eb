using System;
using System.IO;
using System.Linq;
using System.Text;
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
            /// <summary>
            /// Hands out the answers in order, then null once they run out. Asked stops at the
            /// number of answers, so it counts only prompts that got a password. WrongBefore stays
            /// set once any prompt reports a failed earlier try.
            /// </summary>
            public string AskPassword(string archive, bool wrongBefore) { WrongBefore |= wrongBefore; return Asked < _answers.Length ? _answers[Asked++] : null; }
            /// <summary>
            /// Every name conflict is skipped, so nothing already on disk is overwritten.
            /// </summary>
            public ConflictAction AskConflict(string target, out bool applyAll) { applyAll = false; return ConflictAction.Skip; }
            public void Warn(string message) { }
        }

        [Fact]
        public void Rar4EncryptedAsksForThePasswordAndFailsTheOtherOne()
        {
            using (var t = new TempDir())
            {
                // Without -p the command line has no password to give, so the run must end with
                // exit code 1 and the message that password entry was given up.
                var (code, output) = Run.Cli("-o", t["cli"], Run.Data("rar4_encrypted.rar"));
                Assert.Equal(1, code);
                Assert.Contains("암호 입력을 그만뒀습니다", output);
                // The first answer is wrong, which forces a second prompt flagged as a retry.
                var ui = new AskingUi("wrong", "password");
                var r = Run.Extract(Run.Data("rar4_encrypted.rar"), new ExtractOptions { DestRoot = t.Path }, ui);
                // Exactly two prompts: the accepted password is kept for the later entries instead
                // of being asked for again.
                Assert.Equal(2, ui.Asked);
                Assert.True(ui.WrongBefore);
                foreach (var x in new[] { "a", "b", "c" })
                    Assert.Equal("This is from " + x + ".txt", File.ReadAllText(t["rar4_encrypted/" + x + ".txt"]).TrimEnd());
                // d.txt takes a different password, so it is the single failure while a, b and c
                // still land.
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
                // The engine name starts with the decrypting layer; the rest names whichever
                // engine decoded the data, so only the prefix is fixed.
                Assert.StartsWith("보따리 RAR 암호 풀기 + ", r.Engine);
                Assert.Empty(r.Failed);
                Assert.True(r.Files >= 2);
                foreach (var f in Directory.GetFiles(t["ok"], "*", SearchOption.AllDirectories))
                    Assert.Matches("^(This is from|data of) " + Path.GetFileName(f), File.ReadAllText(f));
                // A wrong password given up front cancels the whole run instead of failing entries
                // one by one.
                Assert.Throws<OperationCanceledException>(() => Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["bad"], Password = "wrong" }));
            }
        }

        [Fact]
        public void Rar5ReportsTheEntryOfAnotherPassword()
        {
            using (var t = new TempDir())
            {
                var r = Run.Extract(Run.Data("rar5_encrypted.rar"), new ExtractOptions { DestRoot = t.Path, Password = "password" });
                // With a fixed password, the entry under another password is reported by name
                // while the other entries still extract.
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
                    // Every sample except rar_filter.rar holds a symbolic link; the own engine
                    // warns about it and does not create it.
                    if (name != "rar_filter.rar") Assert.Contains(own.Warnings, w => w.StartsWith("바로 가기(심볼릭 링크)는 만들지 않음: "));
                    if (name == "rar_unicode.rar") continue;   // libarchive reads one name there as CP949 and fails it
                    Run.Extract(Run.Data(name), new ExtractOptions { DestRoot = t["lib/" + name] });
                    // libarchive's output is the reference tree for the own engine.
                    Assert.Equal(Run.Tree(t["lib/" + name]), Run.Tree(t["own/" + name]));
                }
                // rar_unicode.rar is skipped in the comparison, so its Unicode names are checked
                // directly.
                Assert.True(File.Exists(t["own/rar_unicode.rar/rar_unicode/abcdefghijklmnopqrsテスト.txt"]));
                Assert.True(File.Exists(t["own/rar_unicode.rar/rar_unicode/表だよ/漢字長いファイル名long-filename-in-漢字.txt"]));
            }
        }

        /// <summary>
        /// A RAR 2.9 LZ block written bit by bit after Rar29Unpack.ReadTables: 64 literals, then
        /// 18 matches of length 3 whose distance slot 10 takes its low bits from the low-distance
        /// table. Low code 16 repeats the previous low bits for that match and the next 15.
        /// </summary>
        [Fact]
        public void OwnRar4EngineRepeatsTheLowDistanceForFifteenMatches()
        {
            var bits = new System.Collections.Generic.List<bool>();
            void Put(int v, int n) { for (int i = n - 1; i >= 0; i--) bits.Add((v >> i & 1) != 0); }
            Put(0, 2);                                              // LZ, fresh tables
            // Bit-length table: 20 entries of 4 bits. Only symbols 1, 2, 18 and 19 get length 2,
            // which gives four 2-bit codes.
            for (int i = 0; i < 20; i++) Put(i == 1 || i == 2 || i == 18 || i == 19 ? 2 : 0, 4);
            // Main, distance, low-distance and length tables are sent as one sequence:
            // 299+60+17+28 = 404 lengths.
            var lens = new byte[299 + 60 + 17 + 28];                // codes: 1=00 2=01 18=10 19=11
            // Main codes: 65=00, 66=01, 256=10, 271=11. Distance slots 10 and 11 get one bit each
            // (0 and 1). Low codes: 3=00, 7=01, 11=10, 16=11.
            foreach (int i in new[] { 65, 66, 256, 271, 299 + 10, 299 + 11, 359 + 3, 359 + 7, 359 + 11, 359 + 16 })
                lens[i] = (byte)(i == 309 || i == 310 ? 1 : 2);
            for (int i = 0; i < lens.Length;)
            {
                // With fresh tables the pre-code symbol is the length itself: length 1 is symbol
                // 1, length 2 is symbol 2.
                if (lens[i] != 0) { Put(lens[i] - 1, 2); i++; continue; }
                int run = 0;
                while (i + run < lens.Length && lens[i + run] == 0 && run < 138) run++;
                // Symbol 18 covers 3 to 10 zeros and symbol 19 covers 11 to 138. The chosen
                // indexes leave no run shorter than 3. The 189 zeros after index 66 go out as 138
                // + 51.
                if (run >= 11) { Put(3, 2); Put(run - 11, 7); } else { Put(2, 2); Put(run - 3, 3); }
                i += run;
            }
            var want = new System.Collections.Generic.List<byte>();
            var rnd = new Random(3);
            // Seed 3 keeps the literals fixed. The 64 literals also put distance 40 inside the
            // written data.
            for (int i = 0; i < 64; i++) { int b = rnd.Next(2); Put(b, 2); want.Add((byte)('A' + b)); }
            // Each distance is 33 plus the low value: 7 gives 40, 16 repeats the 7, and 3 gives
            // 36.
            foreach (var (low, dist) in new[] { (1, 40), (3, 40) }.Concat(Enumerable.Repeat((-1, 40), 15)).Append((0, 36)))
            {
                Put(3, 2); Put(0, 1);                               // symbol 271 (length 3), slot 10
                if (low >= 0) Put(low, 2);                          // low 7, 16, (repeats), 3
                // Copies byte by byte, the way an LZ match with a short distance has to be
                // expanded.
                for (int k = 0; k < 3; k++) want.Add(want[want.Count - dist]);
            }
            Put(2, 2); Put(0, 2);                                   // end of block and of file
            var packed = new byte[(bits.Count + 7) / 8];
            // Bits are packed most significant first; the last byte is padded with zero bits.
            for (int i = 0; i < bits.Count; i++) if (bits[i]) packed[i / 8] |= (byte)(0x80 >> i % 8);

            var data = want.ToArray();
            var m = new MemoryStream();
            m.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, 0, 7);
            void Block(int type, int flags, byte[] body)
            {
                var h = new byte[7 + body.Length];
                // The size lives only in byte 5, so each header must stay under 256 bytes. Here
                // the headers are 13 and 37 bytes.
                h[2] = (byte)type; h[3] = (byte)flags; h[4] = (byte)(flags >> 8); h[5] = (byte)h.Length;
                body.CopyTo(h, 7);
                // The header CRC is the low 16 bits of CRC-32 over everything after the CRC field.
                BitConverter.GetBytes((ushort)Crc32.Update(0, h, 2, h.Length - 2)).CopyTo(h, 0);
                m.Write(h, 0, h.Length);
            }
            Block(0x73, 0, new byte[6]);
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(packed.Length); w.Write(data.Length); w.Write((byte)2); w.Write(AeWriter.Crc(data)); w.Write(AeWriter.Dos(DateTime.Now));
            // Version 29 selects the 2.9 unpacker that the bit stream above is written for.
            w.Write((byte)29); w.Write((byte)0x33); w.Write((ushort)5); w.Write(0x20); w.Write(Encoding.ASCII.GetBytes("l.txt"));
            Block(0x74, 0x8000, file.ToArray());
            // No end-of-archive block follows; the file ends right after the packed data.
            m.Write(packed, 0, packed.Length);
            using (var t = new TempDir())
            {
                File.WriteAllBytes(t["low.rar"], m.ToArray());
                var r = Run.Extract(t["low.rar"], new ExtractOptions { DestRoot = t["out"], OwnRar = true });
                Assert.Empty(r.Failed);
                // A byte-exact match shows all 18 matches got their distance. A wrong repeat count
                // would make later matches read low bits that are not there.
                Assert.Equal(data, File.ReadAllBytes(t["out/l.txt"]));
            }
        }

        [Fact]
        public void PipeCarriesDataAndStopsTheWriterWhenClosed()
        {
            // A 16-byte buffer against 1000 bytes makes the writer block and resume many times.
            var pipe = new BlockingPipe(16);
            var data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            var writer = Task.Run(() => { pipe.Write(data, 0, data.Length); pipe.Complete(null); });
            var got = new MemoryStream();
            pipe.CopyTo(got);
            writer.Wait();
            Assert.Equal(data, got.ToArray());

            var failing = new BlockingPipe(16);
            failing.Complete(new InvalidDataException("broken"));
            // A pipe completed with an error and holding no data reads here as end of stream.
            Assert.Equal(-1, failing.ReadByte());

            var closed = new BlockingPipe(16);
            // The 1000 bytes cannot fit, so this writer blocks. Dispose must wake it with
            // OperationCanceledException rather than leave it hanging.
            var blocked = Task.Run(() => closed.Write(data, 0, data.Length));
            Thread.Sleep(100);
            closed.Dispose();
            Assert.IsType<OperationCanceledException>(Assert.Throws<AggregateException>(() => blocked.Wait()).InnerException);
        }
    }
}
