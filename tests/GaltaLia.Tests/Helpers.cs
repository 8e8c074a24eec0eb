using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace GaltaLia.Tests
{
    /// <summary>A fresh folder per test, removed afterwards.</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a GUID keep the path short and distinct for each test.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galtalia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public TempDir() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Backslashes become "/", so tests can write either form.
        /// </summary>
        public string this[string rel] => System.IO.Path.Combine(Path, rel.Replace('\\', '/'));
        /// <summary>
        /// Only an IOException on removal is swallowed, so a leftover file does not fail a passed
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    public static class Run
    {
        /// <summary>Cli.Run as GuiMain hands it the arguments; returns the exit code and what it printed.</summary>
        public static (int code, string output) Cli(params string[] args)
        {
            // One writer takes both stdout and stderr, keeping messages in the order printed. Both
            // are restored in finally even if Run throws.
            var o = new StringWriter();
            var oldOut = Console.Out;
            var oldErr = Console.Error;
            Console.SetOut(o); Console.SetError(o);
            try { return (GaltaLia.Cli.Run(args), o.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        }

        public static ExtractResult Extract(string archive, ExtractOptions o, IExtractUi ui = null)
        {
            return Extractor.Run(archive, o, ui, new ExtractProgress(), CancellationToken.None);
        }

        /// <summary>Runs a tool of this machine (zip, 7z, bsdtar…) in dir; throws when it fails.</summary>
        public static void Tool(string dir, string exe, params string[] args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Both streams go into the failure message.
                string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + err);
            }
        }

        /// <summary>Files under a folder as "relative/path" → text.</summary>
        public static Dictionary<string, string> Tree(string dir)
        {
            var d = new Dictionary<string, string>();
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                d[f.Substring(dir.Length + 1)] = File.ReadAllText(f);
            return d;
        }

        /// <summary>A test archive from data/ (see data/README.md).</summary>
        public static string Data(string name) => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }

    /// <summary>Writes ALZ and EGG archives byte by byte, after the layout AlzEgg.cs reads.</summary>
    public static class AeWriter
    {
        /// <summary>
        /// ALZ names are written in code page 949.
        /// </summary>
        public static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        public sealed class Item
        {
            public string Name;
            public byte[] Data;
            public bool Dir;
            /// <summary>
            /// The default time for every entry. Its seconds are even, so the DOS round trip is
            /// exact.
            /// </summary>
            public DateTime Local = new DateTime(2021, 5, 17, 10, 20, 30);
        }

        public static Item File(string name, string text) => new Item { Name = name, Data = Encoding.UTF8.GetBytes(text) };
        public static Item Folder(string name) => new Item { Name = name, Dir = true, Data = new byte[0] };

        /// <summary>
        /// Example: 2021-05-17 10:20:30 →
        /// (41&lt;&lt;25)|(5&lt;&lt;21)|(17&lt;&lt;16)|(10&lt;&lt;11)|(20&lt;&lt;5)|15. Seconds are
        /// halved, so an odd second is lost.
        /// </summary>
        public static uint Dos(DateTime t) =>
            (uint)((t.Year - 1980) << 25 | t.Month << 21 | t.Day << 16 | t.Hour << 11 | t.Minute << 5 | t.Second / 2);

        public static byte[] Deflate(byte[] data)
        {
            var m = new MemoryStream();
            // leaveOpen keeps m readable after the deflater is disposed, and disposing flushes the
            // last block.
            using (var d = new DeflateStream(m, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            return m.ToArray();
        }

        public static uint Crc(byte[] b) => Crc32.Update(0, b, 0, b.Length);

        /// <summary>method 0 stores, 2 deflates; password turns on ZipCrypto.</summary>
        public static byte[] Alz(IEnumerable<Item> items, int method = 0, string password = null)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(0x015a4c41u); w.Write(0x000a0000u);
            foreach (var it in items)
            {
                var name = Cp949.GetBytes(it.Name);
                byte[] packed = it.Dir ? new byte[0] : method == 2 ? Deflate(it.Data) : it.Data;
                byte[] enc = null;
                // Directories are never encrypted.
                if (password != null && !it.Dir)
                {
                    // Keys start fresh from the password for every entry.
                    var keys = ZipCryptoStream.InitKeys(Encoding.UTF8.GetBytes(password));
                    var hdr = new byte[12];
                    // A fixed seed keeps the archive bytes the same on every run.
                    new Random(1).NextBytes(hdr);
                    // As in ZipCrypto, the last header byte is the CRC's high byte, which lets a
                    // reader check the password.
                    hdr[11] = (byte)(Crc(it.Data) >> 24);
                    // The header is encrypted first, then the data, with the same advancing keys,
                    // in the order a reader decrypts them.
                    enc = Encrypt(keys, hdr);
                    packed = Encrypt(keys, packed);
                }
                w.Write(0x015a4c42u);
                w.Write((ushort)name.Length);
                w.Write((byte)(it.Dir ? 0x10 : 0x20));
                w.Write(Dos(it.Local));
                // Bit 0 is set only for encrypted files.
                w.Write((byte)(it.Dir ? 0 : 0x40 | (enc != null ? 1 : 0)));
                w.Write((byte)0);
                // Directory records end here, with no method, CRC or sizes.
                if (!it.Dir)
                {
                    w.Write((byte)method); w.Write((byte)0);
                    w.Write(Crc(it.Data));
                    // The packed size does not count the 12-byte encryption header written before
                    // the data.
                    w.Write((uint)packed.Length); w.Write((uint)it.Data.Length);
                }
                w.Write(name);
                if (enc != null) w.Write(enc);
                w.Write(packed);
            }
            w.Write(0x015a4c43u);
            w.Write(0x025a4c43u);
            return m.ToArray();
        }

        /// <summary>
        /// An EGG archive. method per block: 0 store, 1 deflate, 2 bzip2 (packed by the bzip2 tool);
        /// aes256Password encrypts each block; solid puts every file's data in one block.
        /// </summary>
        public static byte[] Egg(IList<Item> items, int method = 1, string aes256Password = null, bool solid = false)
        {
            const uint Egg = 0x41474745, File = 0x0A8590E3, Name = 0x0A8591AC, Win = 0x2C86950B, Encrypt = 0x08D1470F,
                       Block = 0x02B50C13, End = 0x08E28222, Solid = 0x24E5A060;
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Egg); w.Write((ushort)0x0100); w.Write(0x12345678u); w.Write(0u);
            // The solid marker sits in the archive header, before its end mark.
            if (solid) { w.Write(Solid); w.Write((byte)0); w.Write((ushort)0); }
            w.Write(End);
            uint index = 0;
            foreach (var it in items)
            {
                // Files are indexed from 0; the size is the unpacked length.
                w.Write(File); w.Write(index++); w.Write((long)it.Data.Length);
                var name = Encoding.UTF8.GetBytes(it.Name);
                w.Write(Name); w.Write((byte)0); w.Write((ushort)name.Length); w.Write(name);
                // Length 9 = an 8-byte FILETIME (local time taken to UTC) plus one attribute byte.
                w.Write(Win); w.Write((byte)0); w.Write((ushort)9); w.Write(it.Local.ToUniversalTime().ToFileTimeUtc()); w.Write((byte)(it.Dir ? 0x80 : 0x20));
                byte[] packed = Pack(it.Data, method), encHeader = null;
                // Folders are never encrypted, and neither is anything in solid mode.
                if (aes256Password != null && !it.Dir && !solid) packed = Aes256(aes256Password, packed, out encHeader);
                // Length = 1 method byte + 28 header bytes (16 salt + 2 verifier + 10 MAC) = 29.
                if (encHeader != null) { w.Write(Encrypt); w.Write((byte)0); w.Write((ushort)(1 + encHeader.Length)); w.Write((byte)2); w.Write(encHeader); }
                w.Write(End);
                // Without solid, each file's block follows its own header. With solid, one block
                // for all files comes after the last header.
                if (!solid && !it.Dir) WriteBlock(w, method, it.Data, packed);
            }
            if (solid)
            {
                // Every file's data joined in item order, so the reader splits it by the sizes in
                // the file headers.
                var all = items.SelectMany(i => i.Data).ToArray();
                WriteBlock(w, method, all, Pack(all, method));
            }
            w.Write(End);
            return m.ToArray();

            void WriteBlock(BinaryWriter bw, int meth, byte[] data, byte[] packedData)
            {
                bw.Write(Block); bw.Write((byte)meth); bw.Write((byte)0);
                // Unpacked size, then packed size, then the CRC of the unpacked data.
                bw.Write((uint)data.Length); bw.Write((uint)packedData.Length); bw.Write(Crc(data)); bw.Write(End);
                bw.Write(packedData);
            }
        }

        static byte[] Pack(byte[] data, int method)
        {
            if (method == 0) return data;
            if (method == 1) return Deflate(data);
            // Any method other than 0 or 1 goes through the bzip2 tool.
            var psi = new System.Diagnostics.ProcessStartInfo("bzip2", "-c") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                var outs = new MemoryStream();
                // Output is drained while the input is written, so a full pipe cannot stall the
                // write.
                var reader = p.StandardOutput.BaseStream.CopyToAsync(outs);
                p.StandardInput.BaseStream.Write(data, 0, data.Length);
                // Closing stdin lets bzip2 finish and end its output.
                p.StandardInput.Close();
                reader.Wait(); p.WaitForExit();
                return outs.ToArray();
            }
        }

        /// <summary>WinZip-style AES-256 (CTR) as EGG stores it: salt, verifier and MAC in the header.</summary>
        static byte[] Aes256(string password, byte[] plain, out byte[] header)
        {
            var salt = new byte[16];
            // A fixed seed keeps the salt, and so the bytes, the same on every run.
            new Random(7).NextBytes(salt);
            byte[] k;
            // 66 bytes = 32 for the AES key, 32 for the MAC key and 2 for the password verifier.
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, 1000)) k = kdf.GetBytes(66);
            var enc = k.Take(32).ToArray();
            var mac = k.Skip(32).Take(32).ToArray();
            // The decrypting stream over zeros yields the key stream.
            var pad = new byte[plain.Length];
            using (var s = new WinZipAesStream(new MemoryStream(new byte[plain.Length]), new MemoryStream(), enc, mac)) SevenZip.ReadUpTo(s, pad);
            // In CTR mode, encrypting is the same XOR with the key stream.
            var cipher = plain.Select((b, i) => (byte)(b ^ pad[i])).ToArray();
            byte[] tag;
            // The MAC covers the ciphertext, and only its first 10 bytes are kept.
            using (var h = new System.Security.Cryptography.HMACSHA1(mac)) tag = h.ComputeHash(cipher);
            // 16 + 2 + 10 = 28 bytes.
            header = salt.Concat(k.Skip(64).Take(2)).Concat(tag.Take(10)).ToArray();
            return cipher;
        }

        /// <summary>ZipCrypto encryption, the inverse of ZipCryptoStream.DecryptInPlace.</summary>
        public static byte[] Encrypt(uint[] keys, byte[] plain)
        {
            var o = new byte[plain.Length];
            for (int i = 0; i < plain.Length; i++)
            {
                // Decrypting (0 ^ pad) gives the pad byte; the keys must then advance by the plain byte.
                var probe = (uint[])keys.Clone();
                var z = new byte[] { 0 };
                // The probe is a clone, so decrypting the zero does not move the real keys.
                ZipCryptoStream.DecryptInPlace(probe, z, 0, 1);
                o[i] = (byte)(plain[i] ^ z[0]);
                var step = new[] { o[i] };
                ZipCryptoStream.DecryptInPlace(keys, step, 0, 1);
            }
            return o;
        }
    }
}
