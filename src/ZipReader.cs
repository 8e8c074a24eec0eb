using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GaltaLia
{
    public sealed class ZipEntry
    {
        public string Name;
        public byte[] RawName;
        /// <summary>The Info-ZIP Unicode Path field, when present and matching the raw name.</summary>
        public string UnicodePath;
        public bool NameFromExtra;
        public long Size;
        public uint Crc;
        /// <summary>False where WinZip AES's MAC stands in for the CRC (AE-2).</summary>
        public bool CheckCrc;
        public bool IsDirectory;
        public bool IsSymlink;
        public bool Encrypted;
        /// <summary>Null, or why a salvage listing marks the entry damaged.</summary>
        public string Damage;
        public long LocalHeaderOffset;
        public bool HasMTime;
        public DateTime MTimeUtc;
        public uint DosDateTime;

        internal long PackedSize;
        /// <summary>Where the data starts, found from the local header when listed; -1 if not found.</summary>
        internal long DataOffset = -1;
        internal int Method;
        internal int Flags;
        /// <summary>WinZip AES strength (1, 2, 3 for 128, 192, 256 bits) and the method under it.</summary>
        internal int AesStrength, AesMethod;
    }

    public sealed class ZipArchiveInfo
    {
        public List<ZipEntry> Entries = new List<ZipEntry>();
        public List<string> Warnings = new List<string>();
        /// <summary>"CP949" or "UTF-8": how the names without the UTF-8 flag were read.</summary>
        public string NameEncodingName = "UTF-8";
    }

    /// <summary>ZIP 목록 읽기와 항목 열기(저장·Deflate, 옛 암호·WinZip AES).</summary>
    public static class ZipReader
    {
        public static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        static InvalidDataException Bad(string why) { return new InvalidDataException("ZIP " + why); }

        /// <summary>
        /// The listing from the central directory; null when the file has no end record (no ZIP).
        /// A damaged entry (bad local header, data outside the file or over another entry) makes
        /// the normal listing fail; the salvage listing marks it (Damage) instead.
        /// </summary>
        public static ZipArchiveInfo TryOpen(string path, bool salvage, List<VolumePart> volumes)
        {
            using (Stream fs = volumes != null ? (Stream)new VolumeStream(volumes) : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
            {
                long len = fs.Length;
                if (len < 22) return null;
                int tailLen = (int)Math.Min(len, 22 + 65535);
                var tail = new byte[tailLen];
                fs.Position = len - tailLen;
                ReadFull(fs, tail);
                int eocd = -1;
                for (int i = tailLen - 22; i >= 0; i--)
                    if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 5 && tail[i + 3] == 6
                        && i + 22 + BitConverter.ToUInt16(tail, i + 20) <= tailLen) { eocd = i; break; }
                if (eocd < 0) return null;
                long eocdPos = len - tailLen + eocd;
                long count = BitConverter.ToUInt16(tail, eocd + 10);
                long cdSize = BitConverter.ToUInt32(tail, eocd + 12);
                long cdOffset = BitConverter.ToUInt32(tail, eocd + 16);
                long cdEnd = eocdPos;
                // Zip64: the locator sits just before the end record and points at the Zip64 end record.
                if (eocd >= 20 && BitConverter.ToUInt32(tail, eocd - 20) == 0x07064B50)
                {
                    long z64 = (long)BitConverter.ToUInt64(tail, eocd - 20 + 8);
                    var rec = new byte[56];
                    if (z64 < 0 || z64 + 56 > len) throw Bad("Zip64 끝 기록이 파일 밖을 가리킵니다(손상).");
                    fs.Position = z64;
                    ReadFull(fs, rec);
                    if (BitConverter.ToUInt32(rec, 0) != 0x06064B50) throw Bad("Zip64 끝 기록이 손상됐습니다.");
                    count = (long)BitConverter.ToUInt64(rec, 32);
                    cdSize = (long)BitConverter.ToUInt64(rec, 40);
                    cdOffset = (long)BitConverter.ToUInt64(rec, 48);
                    cdEnd = z64;
                }
                // Data put in front of the archive (a self-extractor) shifts every offset alike.
                long shift = cdEnd - (cdOffset + cdSize);
                if (shift < 0 || cdSize < 0 || cdSize > int.MaxValue || count < 0) throw Bad("중앙 목록의 위치가 잘못됐습니다(잘렸거나 손상).");
                cdOffset += shift;
                var cd = new byte[cdSize];
                fs.Position = cdOffset;
                ReadFull(fs, cd);

                var info = new ZipArchiveInfo();
                int p = 0;
                for (long n = 0; n < count; n++)
                {
                    if (p + 46 > cd.Length || BitConverter.ToUInt32(cd, p) != 0x02014B50) throw Bad("중앙 목록이 손상됐습니다.");
                    var e = ReadCentral(cd, ref p);
                    e.LocalHeaderOffset += shift;
                    info.Entries.Add(e);
                }
                Name(info);
                Check(fs, info, cdOffset, salvage);
                return info;
            }
        }

        static ZipEntry ReadCentral(byte[] cd, ref int p)
        {
            int madeBy = cd[p + 5];
            var e = new ZipEntry
            {
                Flags = BitConverter.ToUInt16(cd, p + 8),
                Method = BitConverter.ToUInt16(cd, p + 10),
                DosDateTime = BitConverter.ToUInt32(cd, p + 12),
                Crc = BitConverter.ToUInt32(cd, p + 16),
                PackedSize = BitConverter.ToUInt32(cd, p + 20),
                Size = BitConverter.ToUInt32(cd, p + 24),
                LocalHeaderOffset = BitConverter.ToUInt32(cd, p + 42),
            };
            int nameLen = BitConverter.ToUInt16(cd, p + 28), extraLen = BitConverter.ToUInt16(cd, p + 30), commentLen = BitConverter.ToUInt16(cd, p + 32);
            uint external = BitConverter.ToUInt32(cd, p + 38);
            int start = p + 46;
            if (start + nameLen + extraLen + commentLen > cd.Length) throw Bad("중앙 목록이 손상됐습니다.");
            e.RawName = new byte[nameLen];
            Buffer.BlockCopy(cd, start, e.RawName, 0, nameLen);
            e.Encrypted = (e.Flags & 1) != 0;
            e.CheckCrc = true;
            for (int x = start + nameLen, end = x + extraLen; x + 4 <= end;)
            {
                int id = BitConverter.ToUInt16(cd, x), size = BitConverter.ToUInt16(cd, x + 2);
                int d = x + 4;
                if (d + size > end) break;
                if (id == 0x0001)
                {
                    // Zip64: only the fields that are 0xFFFFFFFF in the record follow, in this order.
                    int q = d;
                    if (e.Size == 0xFFFFFFFF && q + 8 <= d + size) { e.Size = BitConverter.ToInt64(cd, q); q += 8; }
                    if (e.PackedSize == 0xFFFFFFFF && q + 8 <= d + size) { e.PackedSize = BitConverter.ToInt64(cd, q); q += 8; }
                    if (e.LocalHeaderOffset == 0xFFFFFFFF && q + 8 <= d + size) { e.LocalHeaderOffset = BitConverter.ToInt64(cd, q); }
                }
                else if (id == 0x5455 && size >= 5 && (cd[d] & 1) != 0 && !e.HasMTime)
                {
                    e.MTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BitConverter.ToInt32(cd, d + 1));
                    e.HasMTime = true;
                }
                else if (id == 0x000A && size >= 32 && BitConverter.ToUInt16(cd, d + 4) == 1 && BitConverter.ToUInt16(cd, d + 6) >= 24)
                {
                    long ft = BitConverter.ToInt64(cd, d + 8);
                    if (ft > 0 && ft < DateTime.MaxValue.ToFileTimeUtc()) { e.MTimeUtc = DateTime.FromFileTimeUtc(ft); e.HasMTime = true; }
                }
                else if (id == 0x7075 && size >= 5 && cd[d] == 1 && BitConverter.ToUInt32(cd, d + 1) == Crc32.Update(0, e.RawName, 0, e.RawName.Length))
                {
                    try { e.UnicodePath = Extractor.Utf8Strict.GetString(cd, d + 5, size - 5); } catch (DecoderFallbackException) { }
                }
                else if (id == 0x9901 && size >= 7)
                {
                    e.AesStrength = cd[d + 4];
                    e.AesMethod = BitConverter.ToUInt16(cd, d + 5);
                    // AE-2 stores no CRC: the MAC alone vouches for the data.
                    if (BitConverter.ToUInt16(cd, d) == 2) e.CheckCrc = false;
                }
                x = d + size;
            }
            bool dirName = nameLen > 0 && (e.RawName[nameLen - 1] == '/' || e.RawName[nameLen - 1] == '\\');
            e.IsDirectory = dirName || (external & 0x10) != 0 && e.Size == 0;
            // Unix mode sits in the high half of the external attributes when made on Unix (3).
            e.IsSymlink = madeBy == 3 && (external >> 16 & 0xF000) == 0xA000;
            p = start + nameLen + extraLen + commentLen;
            return e;
        }

        /// <summary>
        /// Names with the UTF-8 flag are UTF-8. The others are judged together: UTF-8 if every one
        /// of them reads as UTF-8, else CP949. A matching Unicode Path field wins over the raw name.
        /// </summary>
        static void Name(ZipArchiveInfo info)
        {
            bool utf8 = true;
            foreach (var e in info.Entries)
            {
                if ((e.Flags & 0x800) != 0 || e.UnicodePath != null) continue;
                try { Extractor.Utf8Strict.GetString(e.RawName); } catch (DecoderFallbackException) { utf8 = false; break; }
            }
            info.NameEncodingName = utf8 ? "UTF-8" : "CP949";
            foreach (var e in info.Entries)
            {
                if ((e.Flags & 0x800) != 0) e.Name = Encoding.UTF8.GetString(e.RawName);
                else if (e.UnicodePath != null) { e.Name = e.UnicodePath; e.NameFromExtra = true; }
                else e.Name = (utf8 ? Encoding.UTF8 : Cp949).GetString(e.RawName);
            }
        }

        /// <summary>Reads each local header to find where its data lies and checks that it fits.</summary>
        static void Check(Stream fs, ZipArchiveInfo info, long cdOffset, bool salvage)
        {
            var spans = new List<KeyValuePair<long, ZipEntry>>();
            var head = new byte[30];
            foreach (var e in info.Entries)
            {
                string why = null;
                long start = e.DataOffset = DataStart(fs, e, head);
                if (start < 0) why = "로컬 머리가 손상됐습니다";
                else if (e.PackedSize < 0 || start + e.PackedSize > cdOffset) why = "자료가 중앙 목록 밖을 가리킵니다(잘렸거나 손상)";
                else spans.Add(new KeyValuePair<long, ZipEntry>(start + e.PackedSize, e));
                if (why != null)
                {
                    if (!salvage) throw Bad(why + ": " + e.Name);
                    e.Damage = why;
                }
            }
            // An entry whose data runs into the next local header overlaps it: both cannot be right.
            var sorted = spans.OrderBy(s => s.Value.LocalHeaderOffset).ToList();
            for (int i = 0; i + 1 < sorted.Count; i++)
                if (sorted[i].Key > sorted[i + 1].Value.LocalHeaderOffset)
                {
                    if (!salvage) throw Bad("항목이 서로 겹칩니다(손상 또는 조작): " + sorted[i].Value.Name);
                    sorted[i].Value.Damage = "다른 항목과 자료가 겹칩니다(손상 또는 조작)";
                }
        }

        /// <summary>Where an entry's data starts, or -1 when its local header is not there.</summary>
        static long DataStart(Stream fs, ZipEntry e, byte[] head)
        {
            if (e.LocalHeaderOffset < 0 || e.LocalHeaderOffset + 30 > fs.Length) return -1;
            fs.Position = e.LocalHeaderOffset;
            if (SevenZip.ReadUpTo(fs, head) < 30 || BitConverter.ToUInt32(head, 0) != 0x04034B50) return -1;
            return e.LocalHeaderOffset + 30 + BitConverter.ToUInt16(head, 26) + BitConverter.ToUInt16(head, 28);
        }

        /// <summary>Stored and deflated data, also under WinZip AES.</summary>
        public static bool MethodSupported(ZipEntry e)
        {
            int m = e.Method == 99 ? e.AesMethod : e.Method;
            return (m == 0 || m == 8) && (e.Method != 99 || e.AesStrength >= 1 && e.AesStrength <= 3);
        }

        /// <summary>The byte forms of a password to try: CP949 (Korean Windows tools) and UTF-8.</summary>
        public static List<byte[]> PasswordBytes(string password)
        {
            var list = new List<byte[]> { Cp949.GetBytes(password) };
            var utf8 = Encoding.UTF8.GetBytes(password);
            if (!utf8.SequenceEqual(list[0])) list.Add(utf8);
            return list;
        }

        /// <summary>The entry's unpacked data; WrongPasswordException when no password form opens it.</summary>
        public static Stream OpenEntry(Stream fs, ZipArchiveInfo zip, ZipEntry e, string password)
        {
            long start = e.DataOffset;
            if (start < 0) throw Bad("로컬 머리가 손상됐습니다.");
            Stream data = new SubStream(fs, start, e.PackedSize);
            if (e.IsDirectory || e.PackedSize == 0 && !e.Encrypted) return new MemoryStream(new byte[0]);
            int method = e.Method;
            WinZipAesStream aes = null;
            if (e.Encrypted)
            {
                if (password == null) throw new WrongPasswordException();
                if (e.Method == 99) { aes = OpenAes(fs, e, start, password); data = aes; method = e.AesMethod; }
                else data = OpenZipCrypto(fs, e, start, password);
            }
            Stream outs;
            if (method == 0) outs = data;
            else if (method == 8) outs = new DeflateStream(data, CompressionMode.Decompress);
            else throw new UnsupportedArchiveException("이 ZIP 압축 방식(" + method + ")은 보따리 ZIP 엔진이 풀지 못합니다.");
            return aes == null ? outs : new MacCheck(outs, aes);
        }

        static Stream OpenZipCrypto(Stream fs, ZipEntry e, long start, string password)
        {
            if (e.PackedSize < 12) throw Bad("암호 머리가 잘렸습니다.");
            var hdr = new byte[12];
            fs.Position = start;
            ReadFull(fs, hdr);
            // With a data descriptor (flag 3) the check byte comes from the DOS time, else from the CRC.
            byte check = (e.Flags & 8) != 0 ? (byte)(e.DosDateTime >> 8) : (byte)(e.Crc >> 24);
            foreach (var pb in PasswordBytes(password))
            {
                var keys = ZipCryptoStream.InitKeys(pb);
                var h = (byte[])hdr.Clone();
                ZipCryptoStream.DecryptInPlace(keys, h, 0, 12);
                if (h[11] == check) return new ZipCryptoStream(new SubStream(fs, start + 12, e.PackedSize - 12), keys);
            }
            throw new WrongPasswordException();
        }

        static WinZipAesStream OpenAes(Stream fs, ZipEntry e, long start, string password)
        {
            if (e.AesStrength < 1 || e.AesStrength > 3) throw new UnsupportedArchiveException("모르는 WinZip AES 세기입니다.");
            int keyLen = 8 + 8 * e.AesStrength, saltLen = keyLen / 2;
            if (e.PackedSize < saltLen + 2 + 10) throw Bad("AES 머리가 잘렸습니다.");
            var head = new byte[saltLen + 2];
            fs.Position = start;
            ReadFull(fs, head);
            var salt = new byte[saltLen];
            Buffer.BlockCopy(head, 0, salt, 0, saltLen);
            foreach (var pb in PasswordBytes(password))
            {
                byte[] k;
                using (var kdf = new Rfc2898DeriveBytes(pb, salt, 1000)) k = kdf.GetBytes(2 * keyLen + 2);
                if (k[2 * keyLen] != head[saltLen] || k[2 * keyLen + 1] != head[saltLen + 1]) continue;
                var encKey = new byte[keyLen];
                var macKey = new byte[keyLen];
                Buffer.BlockCopy(k, 0, encKey, 0, keyLen);
                Buffer.BlockCopy(k, keyLen, macKey, 0, keyLen);
                long dataLen = e.PackedSize - saltLen - 2 - 10;
                return new WinZipAesStream(new SubStream(fs, start + saltLen + 2, dataLen), new SubStream(fs, start + saltLen + 2 + dataLen, 10), encKey, macKey);
            }
            throw new WrongPasswordException();
        }

        static void ReadFull(Stream s, byte[] buf)
        {
            if (SevenZip.ReadUpTo(s, buf) < buf.Length) throw Bad("자료가 중간에 끝났습니다(잘렸거나 손상).");
        }

        /// <summary>Checks the AES MAC once the data above it has been read to its end.</summary>
        sealed class MacCheck : ReadStream
        {
            readonly Stream _s;
            readonly WinZipAesStream _aes;
            bool _done;
            public MacCheck(Stream s, WinZipAesStream aes) { _s = s; _aes = aes; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _s.Read(buffer, offset, count);
                if (n == 0 && count > 0 && !_done)
                {
                    _done = true;
                    var skip = new byte[4096];
                    while (_aes.Read(skip, 0, skip.Length) > 0) { }
                    _aes.Verify();
                }
                return n;
            }
            protected override void Dispose(bool disposing) { if (disposing) _s.Dispose(); base.Dispose(disposing); }
        }
    }

    /// <summary>Traditional ZIP encryption (ZipCrypto), decrypting as it reads.</summary>
    public sealed class ZipCryptoStream : ReadStream
    {
        readonly Stream _s;
        readonly uint[] _keys;

        /// <summary>keys: the state after the 12-byte header was decrypted with them.</summary>
        public ZipCryptoStream(Stream s, uint[] keys) { _s = s; _keys = keys; }

        static void Update(uint[] k, byte b)
        {
            k[0] = Crc32.UpdateByte(k[0], b);
            k[1] = (k[1] + (k[0] & 0xFF)) * 134775813 + 1;
            k[2] = Crc32.UpdateByte(k[2], (byte)(k[1] >> 24));
        }

        public static uint[] InitKeys(byte[] password)
        {
            var k = new uint[] { 0x12345678, 0x23456789, 0x34567890 };
            foreach (var b in password) Update(k, b);
            return k;
        }

        public static void DecryptInPlace(uint[] keys, byte[] buf, int off, int len)
        {
            for (int i = off; i < off + len; i++)
            {
                uint t = keys[2] | 2;
                byte c = (byte)(buf[i] ^ (byte)((t * (t ^ 1)) >> 8));
                Update(keys, c);
                buf[i] = c;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _s.Read(buffer, offset, count);
            DecryptInPlace(_keys, buffer, offset, n);
            return n;
        }

        protected override void Dispose(bool disposing) { if (disposing) _s.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// WinZip AE encryption: AES in counter mode (little-endian counter from 1) over the data, with
    /// HMAC-SHA1 of the encrypted bytes, whose first 10 bytes Verify compares with the stored MAC.
    /// </summary>
    public sealed class WinZipAesStream : ReadStream
    {
        readonly Stream _data, _mac;
        readonly ICryptoTransform _ecb;
        readonly HMACSHA1 _hmac;
        readonly byte[] _counter = new byte[16], _pad = new byte[16];
        int _used = 16;

        public WinZipAesStream(Stream data, Stream mac, byte[] encKey, byte[] macKey)
        {
            _data = data; _mac = mac;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = encKey;
                _ecb = aes.CreateEncryptor();
            }
            _hmac = new HMACSHA1(macKey);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _data.Read(buffer, offset, count);
            if (n <= 0) return 0;
            _hmac.TransformBlock(buffer, offset, n, null, 0);
            for (int i = offset; i < offset + n; i++)
            {
                if (_used == 16)
                {
                    for (int k = 0; k < 16 && ++_counter[k] == 0; k++) { }
                    _ecb.TransformBlock(_counter, 0, 16, _pad, 0);
                    _used = 0;
                }
                buffer[i] ^= _pad[_used++];
            }
            return n;
        }

        /// <summary>InvalidDataException when the stored MAC does not match the data read.</summary>
        public void Verify()
        {
            _hmac.TransformFinalBlock(new byte[0], 0, 0);
            var want = new byte[10];
            if (SevenZip.ReadUpTo(_mac, want) < 10 || !_hmac.Hash.Take(10).SequenceEqual(want))
                throw new InvalidDataException("AES 확인 값이 맞지 않습니다(파일 손상 또는 틀린 암호).");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _data.Dispose(); _mac.Dispose(); _ecb.Dispose(); _hmac.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
