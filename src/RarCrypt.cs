/*
 * Tells whether a RAR archive uses encryption and rewrites an encrypted one as an unencrypted
 * archive, given the password. The first signature bytes pick the format-5 or format-4 path.
 * Transcode5 and Transcode4 walk the headers in file order. Plain headers are copied along with
 * their data. Encryption headers switch the following headers to AES-CBC decryption. Encrypted
 * file headers are rebuilt without their salt or encryption record, and their data is decrypted
 * into the output with block padding trimmed where the true length is known. Derived keys are
 * cached per password and salt in static dictionaries shared by all threads, while a per-thread
 * work counter and cancellation token, reset by Transcode, bound and interrupt key derivation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GaltaLia
{
    /// <summary>
    /// 암호 RAR 을 여는 순수 C# 코어.
    /// RAR 5 와 RAR 4 의 암호를 풀어 암호 없는 RAR 로 다시 씁니다.
    /// </summary>
    public static class RarCrypt
    {
        /// <summary>
        /// Format-4 signature, seven bytes; Sig5 shares its first six bytes and differs from the
        /// seventh on, so Kind can test them in either order.
        /// </summary>
        static readonly byte[] Sig4 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
        static readonly byte[] Sig5 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 };

        /// <summary>
        /// Upper bound on any header's declared size. Larger values are treated as corruption, or
        /// for an encrypted header as a wrong key.
        /// </summary>
        const int MaxHeader = 2 * 1024 * 1024;

        /// <summary>
        /// Per-call budget of key-derivation work units, charged by Spend. Example: an uncached
        /// Derive5 with lg2 = 24 costs 512 units, so a second such derivation passes 600 and
        /// throws. An uncached Derive4 costs 8 units, so the 76th one throws.
        /// </summary>
        const long MaxKdfWork = 600;

        /// <summary>
        /// Limit on headers walked by one transcoding loop, so a file of endless tiny headers
        /// cannot loop without end.
        /// </summary>
        const int MaxHeads = 4000000;

        /// <summary>
        /// Units spent so far on this thread. Transcode resets it to zero, and only derivations
        /// that miss the caches add to it.
        /// </summary>
        [ThreadStatic]
        static long _kdfWork;

        /// <summary>
        /// 암호 유도 도중의 취소표.
        /// </summary>
        [ThreadStatic]
        static CancellationToken _ct;

        /// <summary>
        /// Charges units against MaxKdfWork. Cache hits in Derive5 and Derive4 return before
        /// calling this, so repeated salts cost nothing.
        /// </summary>
        static void Spend(long units)
        {
            _kdfWork += units;
            if (_kdfWork > MaxKdfWork)
                throw new InvalidDataException("RAR 의 암호 소금이 너무 많습니다(손상 또는 조작).");
        }

        /// <summary>
        /// 자료가 짤리거나 망가진 꼴.
        /// </summary>
        static InvalidDataException Bad()
        {
            // Only builds the exception; callers write "throw Bad()" so the throw stays visible at
            // the call site.
            return new InvalidDataException("RAR 머리가 손상됐습니다.");
        }


        // ======================================================================
        // 거름
        // ======================================================================

        static int Kind(Stream fs)
        {
            // Reads up to eight bytes from offset 0 and returns 5, 4 or 0. Seven bytes are enough
            // to match the format-4 signature, and the stream is left just after the bytes read.
            byte[] h = new byte[8];
            fs.Position = 0;
            int n = SevenZip.ReadUpTo(fs, h);
            if (n >= 8 && h.Take(8).SequenceEqual(Sig5)) return 5;
            if (n >= 7 && h.Take(7).SequenceEqual(Sig4)) return 4;
            return 0;
        }

        /// <summary>
        /// Opens the file read-only and scans its headers. Any exception, from a missing file to a
        /// malformed header, yields false rather than propagating.
        /// </summary>
        public static bool IsEncrypted(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    int kind = Kind(fs);
                    if (kind == 5) return Scan5(fs);
                    if (kind == 4) return Scan4(fs);
                    return false;
                }
            }
            catch (Exception) { return false; }
        }

        // ======================================================================
        // RAR 5 의 그릇: vint / 머리 / 암호화 머리
        // ======================================================================

        static ulong Vint(byte[] b, ref int p, int end)
        {
            // Decodes a little-endian base-128 number: each byte adds 7 bits, and a clear high bit
            // ends it. Example: bytes 0x96 0x01 give 0x16 + (1 << 7) = 150. It throws if end is
            // reached first or if ten bytes all carry the continuation bit.
            ulong v = 0;
            for (int i = 0; i < 70; i += 7)
            {
                if (p >= end) throw Bad();
                byte c = b[p++];
                v |= (ulong)(c & 0x7F) << i;
                if ((c & 0x80) == 0) return v;
            }
            throw Bad();
        }

        static void PutVint(Stream s, ulong v)
        {
            // Inverse of Vint: 150 is written as 0x96 then 0x01.
            while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
            s.WriteByte((byte)v);
        }

        /// <summary>
        /// Parsed view of one format-5 header. Raw begins with the 4-byte CRC and then the size
        /// vint. BodyStart and BodyEnd bound the bytes that the size covers. FieldsStart is where
        /// the type-specific fields begin. The extra records fill the last ExtraSize bytes before
        /// BodyEnd.
        /// </summary>
        sealed class Head5
        {
            public byte[] Raw;         // crc 부터 끝까지
            public int BodyStart, BodyEnd;
            public ulong Type, Flags, ExtraSize, DataSize;
            public int FieldsStart;
        }

        static Head5 Parse5(byte[] raw)
        {
            var h = new Head5 { Raw = raw };
            // Skips the stored CRC32 to reach the size vint.
            int p = 4;
            ulong hsize = Vint(raw, ref p, raw.Length);
            // The body must fit inside raw; the long addition keeps a huge size from wrapping.
            if (hsize > MaxHeader || p + (long)hsize > raw.Length) throw Bad();
            h.BodyStart = p;
            h.BodyEnd = p + (int)hsize;
            h.Type = Vint(raw, ref p, h.BodyEnd);
            h.Flags = Vint(raw, ref p, h.BodyEnd);
            // Header flag bit 1 announces an extra-area size, and bit 2 a data size; an absent one
            // stays zero.
            if ((h.Flags & 1) != 0) h.ExtraSize = Vint(raw, ref p, h.BodyEnd);
            if ((h.Flags & 2) != 0) h.DataSize = Vint(raw, ref p, h.BodyEnd);
            // Caps the data size so the later casts to long stay positive.
            if (h.DataSize > (1UL << 62) - 1) throw Bad();
            // The extra area has to fit between the common fields and BodyEnd, which FindRecord
            // and Rewrite5File rely on when they start at BodyEnd - ExtraSize.
            if (h.ExtraSize > (ulong)(h.BodyEnd - p)) throw Bad();
            h.FieldsStart = p;
            return h;
        }

        /// <summary>
        /// 머리 하나를 정직하게 끝까지 읽는다. 끝이면 null.
        /// </summary>
        static byte[] ReadPlain5(Stream fs)
        {
            // Seven bytes hold the 4-byte CRC plus a size vint of up to three bytes; a longer vint
            // makes Vint throw. Three vint bytes reach at most 2097151, just under MaxHeader.
            byte[] first = new byte[7];
            int n = SevenZip.ReadUpTo(fs, first);
            // Returns null only when the stream is already at its end. A partial CRC (n < 5) is
            // corruption.
            if (n == 0) return null;
            if (n < 5) throw Bad();
            int p = 4;
            ulong hsize = Vint(first, ref p, n);
            if (hsize > MaxHeader) throw Bad();
            var raw = new byte[p + (int)hsize];
            Buffer.BlockCopy(first, 0, raw, 0, Math.Min(n, raw.Length));
            if (raw.Length > n)
            {
                var rest = new byte[raw.Length - n];
                if (SevenZip.ReadUpTo(fs, rest) < rest.Length) throw Bad();
                Buffer.BlockCopy(rest, 0, raw, n, rest.Length);
            }
            else
            {
                // The header was shorter than the seven bytes read, so the extra bytes are given
                // back. Example: a 1-byte size vint holding 1 makes raw 6 bytes, and the position
                // moves back by one.
                fs.Position -= (n - raw.Length);
            }
            return raw;
        }

        /// <summary>
        /// 암호화 머리 하나를 끝까지 읽고 푼다.
        /// iv(16) → 첫 블록을 풀어 머리 길이의 vint 를 읽고 → 남은 만큼 이어 푼다.
        /// 끝이면 null.
        /// </summary>
        static byte[] ReadEnc5(Stream fs, byte[] key)
        {
            // Each encrypted header carries its own 16-byte IV in front of it, and a clean end
            // before the IV returns null.
            byte[] iv = new byte[16];
            int n = SevenZip.ReadUpTo(fs, iv);
            if (n == 0) return null;
            if (n < 16) throw Bad();
            using (var aes = Aes(key, iv))
            using (var dec = aes.CreateDecryptor())
            {
                byte[] c0 = new byte[16];
                if (SevenZip.ReadUpTo(fs, c0) < 16) throw Bad();
                byte[] m0 = new byte[16];
                dec.TransformBlock(c0, 0, 16, m0, 0);
                int p = 4;
                // The first decrypted block must already hold the CRC and the whole size vint;
                // otherwise Vint throws, which the callers report as a wrong password.
                ulong hsize = Vint(m0, ref p, 16);
                // An absurd size after decryption points to a wrong key, not to a damaged file.
                if (hsize > MaxHeader) throw new WrongPasswordException();
                int whole = p + (int)hsize;
                // Rounds up to whole AES blocks. Example: whole = 38 gives total = 48, so 32 more
                // bytes are read, and the 10 padding bytes are dropped when raw is cut back to 38.
                int total = (whole + 15) & ~15;
                var msg = new byte[total];
                Buffer.BlockCopy(m0, 0, msg, 0, 16);
                if (total > 16)
                {
                    byte[] rest = new byte[total - 16];
                    if (SevenZip.ReadUpTo(fs, rest) < rest.Length) throw Bad();
                    // Uses the same decryptor, so CBC chaining continues from the first block.
                    dec.TransformBlock(rest, 0, rest.Length, msg, 16);
                }
                var raw = new byte[whole];
                Buffer.BlockCopy(msg, 0, raw, 0, whole);
                return raw;
            }
        }

        static bool CrcOk5(byte[] raw)
        {
            // CRC32 seeded with 0 over everything after the stored CRC, compared against the
            // little-endian value in the first four bytes.
            return BitConverter.ToUInt32(raw, 0) == Crc32.Update(0, raw, 4, raw.Length - 4);
        }

        /// <summary>
        /// Starts just past the 8-byte signature and walks plain headers. It returns true at an
        /// encryption header (type 4) or at a type 2 or 3 header that carries an extra record of
        /// type 1. It returns false at type 5, at the end of the file, on a bad CRC, or after
        /// 100000 headers.
        /// </summary>
        static bool Scan5(Stream fs)
        {
            fs.Position = 8;
            for (int i = 0; i < 100000; i++)
            {
                byte[] raw = ReadPlain5(fs);
                if (raw == null || !CrcOk5(raw)) return false;
                Head5 h = Parse5(raw);
                if (h.Type == 4) return true;
                if (h.Type == 5) return false;
                if ((h.Type == 2 || h.Type == 3) && FindRecord(raw, h, 1) >= 0) return true;
                // Data areas are skipped by seeking, never read.
                Skip(fs, (long)h.DataSize);
            }
            return false;
        }

        /// <summary>
        /// 꼬리표 목록에서 type 인 꼬리표의 시작 자리를 찾는다. 없으면 -1.
        /// </summary>
        static int FindRecord(byte[] raw, Head5 h, ulong type)
        {
            // Each extra record is a size vint, which counts the bytes after itself, followed by a
            // type vint. The returned offset points at the size vint. A zero size or an overrun
            // throws.
            int p = h.BodyEnd - (int)h.ExtraSize;
            while (p < h.BodyEnd)
            {
                int start = p;
                ulong sz = Vint(raw, ref p, h.BodyEnd);
                int next = p + (int)sz;
                if (sz == 0 || next > h.BodyEnd || next < p) throw Bad();
                int q = p;
                if (Vint(raw, ref q, next) == type) return start;
                p = next;
            }
            return -1;
        }

        // ======================================================================
        // RAR 5 열쇠 / 검사값 / 모음값
        // ======================================================================

        /// <summary>
        /// 소금 하나로 유도한 RAR 5 의 세 열쇠.
        /// </summary>
        sealed class Keys5
        {
            /// <summary>
            /// AES-256 key for encrypted headers and file data. HashKey feeds Mac, and Check is the
            /// 8-byte value compared by CheckMatches.
            /// </summary>
            public byte[] Key;
            public byte[] HashKey;
            public byte[] Check;
        }

        /// <summary>
        /// Derived keys shared by all threads and guarded by locking the dictionary itself. The key
        /// string holds lg2, salt and password bytes, and nothing here removes entries.
        /// </summary>
        static readonly Dictionary<string, Keys5> _k5 = new Dictionary<string, Keys5>();

        /// <summary>
        /// PBKDF2-HMAC-SHA256 with block index 1, one chain read out three times: after 2^lg2
        /// iterations (Key), 16 more (HashKey) and 16 more again (Check). Example: lg2 = 15 gives
        /// 32768, 32784 and 32800 iterations.
        /// </summary>
        static Keys5 Derive5(string password, byte[] salt, int lg2)
        {
            // lg2 comes from one byte, so it can be 0..255; above 24 is refused. lg2 = 0 leaves
            // the first loop empty, so Key is just the first HMAC.
            if (lg2 > 24) throw new UnsupportedArchiveException("RAR 암호 열쇠 반복 수가 너무 큽니다.");
            byte[] pw = Encoding.UTF8.GetBytes(password);
            string key = lg2 + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(pw);
            lock (_k5)
            {
                Keys5 hit;
                if (_k5.TryGetValue(key, out hit)) return hit;
            }
            // Cost in units of 2^15 iterations, at least 1. The lock is not held here, so two
            // threads may derive the same entry, and the later store replaces it with equal keys.
            Spend(Math.Max(1, (1 << lg2) >> 15));

            var keys = new Keys5();
            using (var hmac = new HMACSHA256(pw))
            {
                var msg = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, msg, 0, salt.Length);
                // The message is the salt followed by the big-endian block index 1 in the last
                // four bytes.
                msg[msg.Length - 1] = 1;
                byte[] u = hmac.ComputeHash(msg);
                byte[] acc = (byte[])u.Clone();
                int[] loops = { (1 << lg2) - 1, 16, 16 };
                byte[][] outs = new byte[3][];
                for (int slot = 0; slot < 3; slot++)
                {
                    for (int j = 0; j < loops[slot]; j++)
                    {
                        // Checks for cancellation every 4096 iterations, to keep the check cheap
                        // inside a loop of up to 2^24 rounds.
                        if ((j & 0xFFF) == 0 && _ct.CanBeCanceled) _ct.ThrowIfCancellationRequested();
                        u = hmac.ComputeHash(u);
                        for (int k = 0; k < 32; k++) acc[k] ^= u[k];
                    }
                    outs[slot] = (byte[])acc.Clone();
                }
                keys.Key = outs[0];
                keys.HashKey = outs[1];
                keys.Check = new byte[8];
                // Folds 32 bytes into 8 by XOR: bytes 0, 8, 16 and 24 all land in Check[0].
                for (int k = 0; k < 32; k++) keys.Check[k % 8] ^= outs[2][k];
            }
            lock (_k5) { _k5[key] = keys; }
            return keys;
        }

        /// <summary>
        /// 암호 검사값. 검사값 자체가 망가졌으면 맞는 것으로 칩니다.
        /// </summary>
        static bool CheckMatches(byte[] stored, int off, byte[] check)
        {
            // The stored value is 8 check bytes followed by 4 bytes that must equal the start of
            // the SHA-256 of those 8. Callers make sure that off + 12 fits.
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(stored, off, 8);
                bool corrupt = h[0] != stored[off + 8] || h[1] != stored[off + 9] || h[2] != stored[off + 10] || h[3] != stored[off + 11];
                // A damaged check value cannot tell anything about the password, so decryption
                // goes ahead, and the header CRCs or block checks decide later.
                if (corrupt) return true;
                for (int k = 0; k < 8; k++) if (stored[off + k] != check[k]) return false;
                return true;
            }
        }

        /// <summary>
        /// 모음값: CRC 의 HMAC-SHA256 을 32비트로 접어요.
        /// </summary>
        static uint Mac(byte[] hashKey, uint crc)
        {
            using (var hmac = new HMACSHA256(hashKey))
            {
                // The CRC is hashed as its 4 bytes in host byte order.
                byte[] d = hmac.ComputeHash(BitConverter.GetBytes(crc));
                uint x = 0;
                // Byte i is XORed into bits (i & 3) * 8, so each of the eight 4-byte groups is
                // folded in as a little-endian word.
                for (int i = 0; i < 32; i++) x ^= ((uint)d[i]) << ((i & 3) * 8);
                return x;
            }
        }

        // ======================================================================
        // RAR 5 다듬기
        // ======================================================================

        static RarPlain Transcode5(Stream fs, Stream outs, string password, RarPlain res)
        {
            // Output starts with the same 8-byte signature, and reading resumes right after it.
            res.Rar5 = true;
            outs.Write(Sig5, 0, 8);
            fs.Position = 8;

            // Stays null until an encryption header is seen; from then on every header is read
            // through ReadEnc5.
            byte[] key = null;      // null 이면 암호화하지 않아요.
            // goodEnc counts encrypted file headers rewritten successfully. goodData counts type 2
            // headers written to the output, and it serves as their entry index.
            int goodEnc = 0;
            int goodData = 0;
            // Remains true until the first header decrypted with a key passes its CRC. Failures
            // before that are reported as a wrong password, and failures after it as corruption.
            bool seenEnc = true;
            for (int head = 0; ; head++)
            {
                if (head > MaxHeads) throw Bad();
                byte[] raw;
                try
                {
                    raw = key == null ? ReadPlain5(fs) : ReadEnc5(fs, key);
                }
                catch (InvalidDataException)
                {
                    // Only a read failure that comes before any successful decryption is blamed on
                    // the password.
                    if (key != null && seenEnc) throw new WrongPasswordException();
                    throw;
                }
                if (raw == null) break;
                if (!CrcOk5(raw))
                {
                    if (key != null && seenEnc) throw new WrongPasswordException();
                    throw Bad();
                }
                if (key != null) seenEnc = false;
                Head5 h = Parse5(raw);

                if (h.Type == 4)            // 암호화 머리
                {
                    // Encryption header fields: a version vint, a flags vint, one lg2 byte, a
                    // 16-byte salt, and, when flag bit 1 is set, a 12-byte check value.
                    int p = h.FieldsStart;
                    ulong ver = Vint(raw, ref p, h.BodyEnd);
                    ulong ef = Vint(raw, ref p, h.BodyEnd);
                    if (ver != 0) throw new UnsupportedArchiveException("모르는 RAR 암호 판(" + ver + ")입니다.");
                    if (p + 17 > h.BodyEnd) throw Bad();
                    int lg2 = raw[p++];
                    byte[] salt = new byte[16];
                    Buffer.BlockCopy(raw, p, salt, 0, 16);
                    p += 16;
                    if (password == null) throw new WrongPasswordException();
                    Keys5 keys = Derive5(password, salt, lg2);
                    // If the check flag is set but fewer than 12 bytes remain, the check is
                    // skipped, and the header CRCs decide instead.
                    if ((ef & 1) != 0 && p + 12 <= h.BodyEnd && !CheckMatches(raw, p, keys.Check))
                        throw new WrongPasswordException();
                    // The encryption header itself is never written, so the output holds plain
                    // headers only.
                    key = keys.Key;         // 이어지는 머리가 모두 이 열쇠로 풀려요.
                    continue;
                }

                if (h.Type == 1)
                {
                    // main
                    int q = h.FieldsStart;
                    ulong af = Vint(raw, ref q, h.BodyEnd);
                    // Archive flag bit 1 in the main header stops the transcode with the message
                    // for split archives.
                    if ((af & 1) != 0) throw new UnsupportedArchiveException("나눈 암호 RAR 은 아직 풀지 못합니다.");
                }

                // Type 3 headers pass -1, so they add nothing to the result lists.
                if ((h.Type == 2 || h.Type == 3) && FindRecord(raw, h, 1) >= 0)
                {
                    // When the password fails for this entry, Rewrite5File writes nothing, and
                    // goodData is not advanced.
                    bool filePacked = Rewrite5File(fs, outs, raw, h, password, res, h.Type == 2 ? goodData : -1);
                    if (h.Type == 2 && filePacked) { goodEnc++; goodData++; }
                    continue;
                }

                // Any other header, already checked against its CRC, is copied byte for byte along
                // with its data.
                WriteRaw5(outs, raw);
                Copy(fs, outs, (long)h.DataSize);
                if (h.Type == 2) goodData++;
                if (h.Type == 5) break;
            }

            // If some entries failed the password check and none was decrypted, the archive as a
            // whole counts as a wrong password. Archives with no encrypted entries never reach
            // this throw.
            if (goodEnc == 0 && res.BadPassword.Count > 0)
                throw new WrongPasswordException();
            return res;
        }

        static void WriteRaw5(Stream outs, byte[] raw)
        {
            outs.Write(raw, 0, raw.Length);
        }

        /// <summary>
        /// 파일 머리의 암호 꼬리표를 들어내고 자료를 풀어 다시 씁니다. 암호가 틀리면 false.
        /// </summary>
        static bool Rewrite5File(Stream fs, Stream outs, byte[] raw, Head5 h, string password, RarPlain res, int entry)
        {
            // File fields in order: flags, unpacked size, attributes, an optional 4-byte mtime
            // (flag 2), an optional 4-byte CRC (flag 4), compression info, host OS, name length,
            // and the name.
            int p = h.FieldsStart;
            ulong flags = Vint(raw, ref p, h.BodyEnd);
            ulong unpackedSize = Vint(raw, ref p, h.BodyEnd);
            ulong attr = Vint(raw, ref p, h.BodyEnd);
            int mtimePos = -1, crcPos = -1;
            if ((flags & 2) != 0) { mtimePos = p; p += 4; }
            if ((flags & 4) != 0) { crcPos = p; p += 4; }
            ulong comp = Vint(raw, ref p, h.BodyEnd);
            ulong hostOs = Vint(raw, ref p, h.BodyEnd);
            ulong nameLen = Vint(raw, ref p, h.BodyEnd);
            // The name must end before the extra area begins.
            if (p + (long)nameLen > h.BodyEnd - (long)h.ExtraSize) throw Bad();
            int nameStart = p;
            string name = Encoding.UTF8.GetString(raw, nameStart, (int)nameLen);

            var recs = new List<KeyValuePair<ulong, byte[]>>();
            // Collects every extra record together with its size vint, so kept records can be
            // written back unchanged.
            for (int q = h.BodyEnd - (int)h.ExtraSize; q < h.BodyEnd;)
            {
                int start = q;
                ulong sz = Vint(raw, ref q, h.BodyEnd);
                int next = q + (int)sz;
                if (sz == 0 || next > h.BodyEnd || next < q) throw Bad();
                int z = q;
                ulong ty = Vint(raw, ref z, next);
                var body = new byte[next - start];
                Buffer.BlockCopy(raw, start, body, 0, body.Length);
                recs.Add(new KeyValuePair<ulong, byte[]>(ty, body));
                q = next;
            }
            // The caller has already confirmed that a type 1 record exists, so First cannot fail
            // here.
            byte[] enc = recs.First(r => r.Key == 1).Value;
            int e = 0;
            Vint(enc, ref e, enc.Length);                       // 크기
            Vint(enc, ref e, enc.Length);                       // 종류
            ulong ver = Vint(enc, ref e, enc.Length);
            ulong ef = Vint(enc, ref e, enc.Length);
            if (ver != 0) throw new UnsupportedArchiveException("모르는 RAR 암호 판(" + ver + ")입니다.");
            // Needs the lg2 byte, the 16-byte salt and the 16-byte IV, which is 33 bytes after the
            // flags.
            if (e + 33 > enc.Length) throw Bad();
            int lg2 = enc[e++];
            byte[] salt = new byte[16], iv = new byte[16];
            Buffer.BlockCopy(enc, e, salt, 0, 16);
            Buffer.BlockCopy(enc, e + 16, iv, 0, 16);
            e += 32;
            if (password == null) throw new WrongPasswordException();
            Keys5 keys = Derive5(password, salt, lg2);
            // On a failed check, only type 2 entries record the name. The data is skipped and
            // nothing is written.
            if ((ef & 1) != 0 && e + 12 <= enc.Length && !CheckMatches(enc, e, keys.Check))
            {
                if (entry >= 0) lock (res) res.BadPassword.Add(name);
                Skip(fs, (long)h.DataSize);
                return false;
            }

            // With flag bit 2 set, the stored CRC is checked later through Mac with HashKey, and
            // records of type 2 are dropped.
            bool tweaked = (ef & 2) != 0;
            // CBC without padding can only decrypt whole 16-byte blocks; DecryptCopy and
            // MeasureBlocks5 depend on this.
            if (h.DataSize % 16 != 0) throw new InvalidDataException("RAR 암호 자료의 길이가 맞지 않습니다(손상).");

            bool storeOk = (comp >> 7 & 7) == 0;
            bool solid = (flags & 8) != 0;
            long origBytes = (long)h.DataSize;
            // When the method bits (7..9 of compression info) are zero, the entry is not solid and
            // header flags 8 and 16 are clear, the real length is unpackedSize. Example: unpacked
            // 100 with DataSize 112 keeps 100 bytes and drops 12 bytes of padding.
            if (storeOk && !solid && unpackedSize <= h.DataSize && (h.Flags & (8 | 16)) == 0)
            {
                origBytes = (long)unpackedSize;
            }
            else if (!storeOk && (h.Flags & (8 | 16)) == 0)
            {
                // Otherwise the compressed stream's end is measured with one decrypting pass, and
                // the position is then restored for the real copy. A result of -1 leaves the full
                // padded length in place.
                long end = fs.Position;
                long total = MeasureBlocks5(fs, (long)h.DataSize, keys.Key, iv);
                fs.Position = end;
                // -2 means the first block header failed its checksum, so the password is counted
                // as wrong for this entry.
                if (total == -2) { if (entry >= 0) lock (res) res.BadPassword.Add(name); Skip(fs, (long)h.DataSize); return false; }
                if (total > 0) origBytes = total;
            }

            ulong newFlags = flags;
            Func<uint, bool> macAccept = null;
            if (tweaked && crcPos >= 0)
            {
                // The written header carries no CRC. The stored value survives only inside the
                // closure in CrcChecks[entry], which accepts a CRC whose Mac matches it.
                newFlags &= ~(ulong)4;
                uint stored32 = BitConverter.ToUInt32(raw, crcPos);
                byte[] hk = keys.HashKey;
                if (entry >= 0) lock (res) res.CrcChecks[entry] = macAccept = (crc) => Mac(hk, crc) == stored32;
            }

            // Drops the encryption record, and the type 2 record when tweaked; all other records
            // keep their original bytes.
            var kept = recs.Where(r => r.Key != 1 && !(tweaked && r.Key == 2)).Select(r => r.Value).ToList();
            if (tweaked)
            {
                if (recs.Any(r => r.Key == 2)) lock (res) res.Warnings.Add("RAR BLAKE2 확인 값은 보지 않았어요(CRC 가 없으면 내용 확인 없음): " + name);
            }

            var noRecs = new MemoryStream();
            int catLen = kept.Sum(r => r.Length);
            // Clears the extra-area flag and sets it again only if records remain, so an empty
            // extra area is never declared.
            ulong fExtra = h.Flags & ~(ulong)1;
            if (catLen > 0) fExtra |= 1;
            PutVint(noRecs, h.Type);
            PutVint(noRecs, fExtra);
            if (catLen > 0) PutVint(noRecs, (ulong)catLen);
            // The data size written is origBytes, which is exactly what DecryptCopy will emit.
            if ((fExtra & 2) != 0) PutVint(noRecs, (ulong)origBytes);
            PutVint(noRecs, newFlags);
            PutVint(noRecs, unpackedSize);
            PutVint(noRecs, attr);
            if (mtimePos >= 0) noRecs.Write(raw, mtimePos, 4);
            // Only present while the CRC flag survives, meaning the entry was not tweaked.
            if ((newFlags & 4) != 0) noRecs.Write(raw, crcPos, 4);
            PutVint(noRecs, comp);
            PutVint(noRecs, hostOs);
            PutVint(noRecs, nameLen);
            noRecs.Write(raw, nameStart, (int)nameLen);
            foreach (byte[] r in kept) noRecs.Write(r, 0, r.Length);

            if (entry >= 0)
                lock (res)
                {
                    res.EncryptedEntries.Add(entry);
                }

            // The body is prefixed with its size vint, and the CRC32 is computed over size plus
            // body, the same span CrcOk5 checks.
            var no = noRecs.ToArray();
            var outRaw = new MemoryStream();
            PutVint(outRaw, (ulong)no.Length);
            outRaw.Write(no, 0, no.Length);
            var outBytes = outRaw.ToArray();
            outs.Write(BitConverter.GetBytes(Crc32.Update(0, outBytes, 0, outBytes.Length)), 0, 4);
            outs.Write(outBytes, 0, outBytes.Length);
            DecryptCopy(fs, outs, (long)h.DataSize, origBytes, keys.Key, iv, 32);
            return true;
        }

        /// <summary>
        /// 풀린 압축 자료의 블록 머리를 따라가 마지막 블록의 끝 자리를 잰다.
        /// 첫 블록 머리가 틀리면 -2, 알 수 없으면 -1.
        /// </summary>
        static long MeasureBlocks5(Stream fs, long n, byte[] key, byte[] iv)
        {
            // Returns -1 when the data runs past the end of the file, rather than throwing, so the
            // caller falls back to the padded length.
            if (fs.Position + n > fs.Length) return -1;
            using (var aes = Aes(key, iv))
            using (var dec = aes.CreateDecryptor())
            {
                byte[] cipher = new byte[65536], plain = new byte[65536];
                byte[] head = new byte[6];
                // Block header bytes are gathered in head across chunk boundaries. headSize is 2 +
                // (1..3 size bytes) and is known once byte 0 arrives.
                int headLen = 0, headSize = 2;
                long done = 0, blockAt = 0;
                bool firstHead = true;
                while (done < n)
                {
                    int need = (int)Math.Min(cipher.Length, n - done);
                    if (ReadN(fs, cipher, need) < need) return -1;
                    int got = dec.TransformBlock(cipher, 0, need, plain, 0);
                    // blockAt is the data offset of the next block header. Bytes before it in this
                    // chunk belong to the previous block and are jumped over.
                    long from = Math.Max(0, blockAt - done);
                    while (from < got)
                    {
                        head[headLen++] = plain[from++];
                        if (headLen == 1) headSize = 2 + ((head[0] >> 3) & 0x3) + 1;
                        if (headLen >= headSize)
                        {
                            int lenBytes = headSize - 2;
                            long dataLen = 0;
                            // Checksum is 0x5A XOR the flag byte XOR the size bytes. Example:
                            // flags 0xC8 give two size bytes (headSize 4); with sizes 0x10 0x00
                            // the block holds 16 bytes, and since 0x40 is set it ends at 4 + 16 =
                            // 20.
                            byte sum = (byte)(0x5A ^ head[0]);
                            for (int k = 0; k < lenBytes; k++) { dataLen |= (long)head[2 + k] << (8 * k); sum ^= head[2 + k]; }
                            // Only a bad first header is taken as a wrong key; later mismatches
                            // just mean the length is unknown.
                            if (sum != head[1]) return firstHead ? -2 : -1;
                            firstHead = false;
                            long next = blockAt + headSize + dataLen;
                            // Flag 0x40 marks the last block, whose end is the real data length if
                            // it lies within n.
                            if ((head[0] & 0x40) != 0) return next <= n ? next : -1;
                            blockAt = next;
                            headLen = 0;
                            from = Math.Max(from, blockAt - done);
                        }
                    }
                    done += got;
                }
                // The data ran out without a last-block flag.
                return -1;
            }
        }

        // ======================================================================
        // RAR 4 체크섬 / 유도 / 주무르기
        // ======================================================================

        static ushort Crc16(byte[] b, int off, int len)
        {
            // Format-4 header checksums are the low 16 bits of CRC32.
            return (ushort)(Crc32.Update(0, b, off, len) & 0xFFFF);
        }

        /// <summary>
        /// RAR 4 가 암호를 쓰는지.
        /// </summary>
        static bool Scan4(Stream fs)
        {
            // Every format-4 header begins with 7 bytes: CRC16, type byte, 16-bit flags, 16-bit
            // header size. Walking starts after the 7-byte signature.
            fs.Position = 7;
            for (int i = 0; i < 100000; i++)
            {
                byte[] h = new byte[7];
                if (SevenZip.ReadUpTo(fs, h) < 7) return false;
                int type = h[2];
                int flags = BitConverter.ToUInt16(h, 3);
                int size = BitConverter.ToUInt16(h, 5);
                if (size < 7) return false;
                var rest = new byte[size - 7];
                if (SevenZip.ReadUpTo(fs, rest) < rest.Length) return false;
                // Main header flag 0x80 means the headers that follow are encrypted.
                if (type == 0x73) { if ((flags & 0x80) != 0) return true; }   // MHD_PASSWORD
                else
                {
                    if (type == 0x74 && (flags & 0x0004) != 0) return true;   // 파일 머리의 암호 플래그
                    if (type == 0x7B) return false;
                    long add = 0;
                    // Flag 0x8000 adds a 32-bit data size right after the base fields. For 0x74
                    // headers, flag 0x100 adds the high 32 bits at offset 25 of the rest, which is
                    // header offset 32.
                    if ((flags & 0x8000) != 0 && rest.Length >= 4) add = BitConverter.ToUInt32(rest, 0);
                    if (type == 0x74 && (flags & 0x100) != 0 && rest.Length >= 29) add |= (long)BitConverter.ToUInt32(rest, 25) << 32;
                    Skip(fs, add);
                }
            }
            return false;
        }

        sealed class Keys4
        {
            /// <summary>
            /// 16-byte AES key and 16-byte IV, both derived from the password and an 8-byte salt.
            /// </summary>
            public byte[] Key;     // AES-128
            public byte[] Iv;
        }

        /// <summary>
        /// Cache keyed by password, a NUL character and the Base64 salt, shared by all threads
        /// under a lock on the dictionary.
        /// </summary>
        static readonly Dictionary<string, Keys4> _k4 = new Dictionary<string, Keys4>();

        static Keys4 Derive4(string password, byte[] salt)
        {
            lock (_k4)
            {
                Keys4 hit;
                if (_k4.TryGetValue(password + "\0" + Convert.ToBase64String(salt), out hit)) return hit;
            }
            Spend(8);
            // Password as UTF-16 little-endian bytes, followed by the salt.
            byte[] pwRaw = Encoding.Unicode.GetBytes(password);
            // 암호는 127자까지만 씁니다(글자마다 2바이트).
            if (pwRaw.Length > 254) pwRaw = pwRaw.Take(254).ToArray();
            var raw = new byte[pwRaw.Length + salt.Length];
            Buffer.BlockCopy(pwRaw, 0, raw, 0, pwRaw.Length);
            Buffer.BlockCopy(salt, 0, raw, pwRaw.Length, salt.Length);
            // 0x40000 = 262144 rounds. Each round feeds password plus salt and a 3-byte
            // little-endian round number into one running Sha1Rar hash.
            const int rounds = 0x40000;
            var sha = new Sha1Rar();
            var iv = new byte[16];
            var le3 = new byte[3];
            for (int i = 0; i < rounds; i++)
            {
                // Cancellation is checked every 16384 rounds.
                if ((i & 0x3FFF) == 0 && _ct.CanBeCanceled) _ct.ThrowIfCancellationRequested();
                sha.Update(raw, 0, raw.Length, true);
                le3[0] = (byte)(i & 0xFF);
                le3[1] = (byte)((i >> 8) & 0xFF);
                le3[2] = (byte)((i >> 16) & 0xFF);
                sha.Update(le3, 0, 3, false);
                // Every 16384 rounds, a copy of the hash is finalized and element 4 of its result,
                // cut to a byte, becomes the next IV byte. Round 0 fills iv[0], round 16384 fills
                // iv[1], and round 245760 fills iv[15].
                if (i % (rounds / 16) == 0) iv[i / (rounds / 16)] = (byte)sha.Clone().Final()[4];
            }
            var digest = sha.Final();
            var key = new byte[16];
            // Key bytes come from the first four digest elements, low byte first: key[0..3] from
            // digest[0].
            for (int i = 0; i < 4; i++) for (int k = 0; k < 4; k++) key[i * 4 + k] = (byte)(digest[i] >> (k * 8));
            var keys = new Keys4 { Key = key, Iv = iv };
            lock (_k4) _k4[password + "\0" + Convert.ToBase64String(salt)] = keys;
            return keys;
        }

        // ======================================================================
        // RAR 4 다듬기
        // ======================================================================

        static RarPlain Transcode4(Stream fs, Stream outs, string password, RarPlain res)
        {
            outs.Write(Sig4, 0, 7);
            fs.Position = 7;
            // Set by the main header's 0x80 flag; from then on each header is preceded by an
            // 8-byte salt of its own.
            bool encBody = false;       // 다음에 오는 머리가 암호화돼 있는지
            bool seenEnc = true;
            int entry = 0;
            for (int head = 0; ; head++)
            {
                if (head > MaxHeads) throw Bad();
                byte[] raw;
                if (encBody)
                {
                    try
                    {
                    var salt = new byte[8];
                    int got = SevenZip.ReadUpTo(fs, salt);
                    if (got == 0) break;
                    if (got < 8) throw Bad();
                    if (password == null) throw new WrongPasswordException();
                    // Keys are derived per header, but the cache makes repeated salts free.
                    Keys4 keys = Derive4(password, salt);
                    using (var aes = Aes(keys.Key, keys.Iv))
                    using (var dec = aes.CreateDecryptor())
                    {
                        var first = new byte[16];
                        if (SevenZip.ReadUpTo(fs, first) < 16) throw Bad();
                        var m0 = new byte[16];
                        dec.TransformBlock(first, 0, 16, m0, 0);
                        // Header size sits at offset 5 of the decrypted first block. Below 7 it
                        // cannot be a header, which before any success means a wrong key.
                        int size = BitConverter.ToUInt16(m0, 5);
                        if (size < 7)
                        {
                            if (seenEnc) throw new WrongPasswordException();
                            throw Bad();
                        }
                        // Rounded up to whole blocks. Example: size 40 reads 48 bytes, and the 8
                        // bytes of padding are discarded.
                        int total = (size + 15) & ~15;
                        var msg = new byte[total];
                        Buffer.BlockCopy(m0, 0, msg, 0, 16);
                        if (total > 16)
                        {
                            var rest = new byte[total - 16];
                            if (SevenZip.ReadUpTo(fs, rest) < rest.Length) throw Bad();
                            dec.TransformBlock(rest, 0, rest.Length, msg, 16);
                        }
                        raw = new byte[size];
                        Buffer.BlockCopy(msg, 0, raw, 0, size);
                    }
                    // The CRC16 covers the header after its own 2-byte checksum.
                    if (Crc16(raw, 2, raw.Length - 2) != BitConverter.ToUInt16(raw, 0))
                    {
                        if (seenEnc) throw new WrongPasswordException();             // 틀린 암호는 대체로 여기로 와요.
                        throw Bad();
                    }
                    }
                    catch (InvalidDataException)
                    {
                        if (seenEnc) throw new WrongPasswordException();
                        throw;
                    }
                    // From now on, decryption failures are treated as damage, not as a wrong
                    // password.
                    seenEnc = false;
                }
                else
                {
                    var first = new byte[7];
                    int got = SevenZip.ReadUpTo(fs, first);
                    if (got == 0) break;
                    if (got < 7) throw Bad();
                    int size = BitConverter.ToUInt16(first, 5);
                    if (size < 7) throw Bad();
                    raw = new byte[size];
                    Buffer.BlockCopy(first, 0, raw, 0, 7);
                    var rest = new byte[size - 7];
                    if (SevenZip.ReadUpTo(fs, rest) < rest.Length) throw Bad();
                    Buffer.BlockCopy(rest, 0, raw, 7, rest.Length);
                }

                int type = raw[2];
                int flags = BitConverter.ToUInt16(raw, 3);
                long data = 0;
                // The data length is read from the header itself; for encrypted headers this is
                // done after decryption.
                if ((flags & 0x8000) != 0 && raw.Length >= 11) data = BitConverter.ToUInt32(raw, 7);
                bool hasData = type == 0x74 || type == 0x7A;
                if (hasData && (flags & 0x0100) != 0 && raw.Length >= 36)
                    data |= (long)BitConverter.ToUInt32(raw, 32) << 32;

                if (type == 0x73)            // main
                {
                    if ((flags & 1) != 0) throw new UnsupportedArchiveException("나눈 암호 RAR 은 아직 풀지 못합니다.");
                    // The flag is cleared in the written copy and the CRC16 recomputed, so the
                    // output declares plain headers. Headers decrypted later are written in plain
                    // form.
                    encBody = (flags & 0x80) != 0;
                    byte[] fix = (byte[])raw.Clone();
                    BitConverter.GetBytes((ushort)(flags & ~0x80)).CopyTo(fix, 3);     // MHD_PASSWORD 를 지워요
                    BitConverter.GetBytes(Crc16(fix, 2, fix.Length - 2)).CopyTo(fix, 0);
                    outs.Write(fix, 0, fix.Length);
                    Copy(fs, outs, data);
                }
                else if (hasData && (flags & 0x04) != 0)
                {
                    // Only 0x74 headers take an entry number, which matches the increment below.
                    if (type == 0x74) lock (res) res.EncryptedEntries.Add(entry);
                    Rewrite4File(fs, outs, raw, flags, data, password);
                }
                else
                {
                    outs.Write(raw, 0, raw.Length);
                    Copy(fs, outs, data);
                }

                // Entry numbers count every 0x74 header, whether it is encrypted or not.
                if (type == 0x74) entry++;
                if (type == 0x7B) break;
            }
            return res;
        }

        /// <summary>
        /// 암호화한 파일 머리에서 소금을 들어내고 자료를 풀어 씁니다.
        /// </summary>
        static void Rewrite4File(Stream fs, Stream outs, byte[] hdr, int flags, long data, string password)
        {
            // Layout read here: byte 24, byte 25, name length at 26, name at 32, or at 40 when
            // flag 0x100 puts the high size words at 32..39.
            if (hdr.Length < 32) throw Bad();
            int method = hdr[24];
            int version = hdr[25];
            int nameLen = BitConverter.ToUInt16(hdr, 26);
            // Entries without flag 0x0400 (no salt), or with byte 24 below 29, are refused.
            if ((flags & 0x0400) == 0 || method < 29) throw new UnsupportedArchiveException("RAR 2.x 의 옛 암호는 아직 풀지 못합니다.");
            int high = (flags & 0x0100) != 0 ? 8 : 0;
            int saltAt = 32 + high + nameLen;
            if (saltAt + 8 > hdr.Length) throw Bad();
            var salt = new byte[8];
            Buffer.BlockCopy(hdr, saltAt, salt, 0, 8);
            if (password == null) throw new WrongPasswordException();
            Keys4 keys = Derive4(password, salt);
            if (data % 16 != 0) throw new InvalidDataException("RAR 암호 자료의 길이가 맞지 않습니다(손상).");
            // 64-bit original size from offset 11 plus, when present, the high word at offset 36.
            ulong origSize = BitConverter.ToUInt32(hdr, 11) | ((high > 0 ? (ulong)BitConverter.ToUInt32(hdr, 36) << 32 : 0));
            // Padding is trimmed only when byte 25 is 48, flags 1 and 2 are clear and the size
            // fits. Example: data 64 with size 50 writes 50 bytes; otherwise the full decrypted
            // length is kept.
            long origBytes = version == 48 && (long)origSize <= data && (flags & (1 | 2)) == 0
                ? (long)origSize : data;
            // Removes the 8 salt bytes, then clears flags 0x0004 and 0x0400, rewrites the header
            // size, and sets the data size to origBytes, so the header matches what DecryptCopy
            // writes. The CRC16 is recomputed last because it covers all of these.
            var newHdr = new byte[hdr.Length - 8];
            Buffer.BlockCopy(hdr, 0, newHdr, 0, saltAt);
            Buffer.BlockCopy(hdr, saltAt + 8, newHdr, saltAt, hdr.Length - saltAt - 8);
            BitConverter.GetBytes((ushort)(flags & ~(0x0004 | 0x0400))).CopyTo(newHdr, 3);
            BitConverter.GetBytes((ushort)newHdr.Length).CopyTo(newHdr, 5);
            BitConverter.GetBytes((uint)(origBytes & 0xFFFFFFFFL)).CopyTo(newHdr, 7);
            if (high > 0) BitConverter.GetBytes((uint)(origBytes >> 32)).CopyTo(newHdr, 32);
            BitConverter.GetBytes(Crc16(newHdr, 2, newHdr.Length - 2)).CopyTo(newHdr, 0);
            outs.Write(newHdr, 0, newHdr.Length);
            DecryptCopy(fs, outs, data, origBytes, keys.Key, keys.Iv, 16);
        }

        // ======================================================================
        // AES / 물 나르기 도우미
        // ======================================================================

        static AesCryptoServiceProvider Aes(byte[] key, byte[] iv)
        {
            // The caller owns the returned object and disposes it along with the decryptor.
            return new AesCryptoServiceProvider
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None,
                Key = key,                                    // 16바이트면 AES-128, 32면 AES-256 이 됩니다.
                IV = iv
            };
        }

        static void Copy(Stream fs, Stream outs, long n)
        {
            // The range is checked before copying, so a corrupt size fails before any bytes are
            // written.
            if (n < 0 || fs.Position + n > fs.Length) throw new InvalidDataException("RAR 자료가 파일 밖을 가리킵니다(잘렸거나 손상).");
            byte[] buf = new byte[65536];
            while (n > 0)
            {
                int got = fs.Read(buf, 0, (int)Math.Min(buf.Length, n));
                if (got <= 0) throw Bad();
                outs.Write(buf, 0, got);
                n -= got;
            }
        }

        /// <summary>
        /// n 바이트를 풀어 앞의 keep 바이트만 씁니다.
        /// </summary>
        static void DecryptCopy(Stream fs, Stream outs, long n, long keep, byte[] key, byte[] iv, int keyLen)
        {
            // Callers ensure n is a multiple of 16. With 65536-byte chunks, every TransformBlock
            // call then receives whole blocks.
            if (n < 0 || fs.Position + n > fs.Length) throw new InvalidDataException("RAR 자료가 파일 밖을 가리킵니다(잘렸거나 손상).");
            using (var aes = Aes(key, iv))
            using (var dec = aes.CreateDecryptor())
            {
                byte[] cipher = new byte[65536], plain = new byte[65536];
                long left = n;
                while (left > 0)
                {
                    int need = (int)Math.Min(cipher.Length, left);
                    if (ReadN(fs, cipher, need) < need) throw Bad();
                    int got = dec.TransformBlock(cipher, 0, need, plain, 0);
                    // Everything is decrypted, but only the first keep bytes are written. Example:
                    // n = 112 and keep = 100 decrypts one chunk and writes 100 bytes.
                    int write = (int)Math.Min(got, Math.Max(0L, keep));
                    if (write > 0) outs.Write(plain, 0, write);
                    keep -= write;
                    left -= need;
                }
            }
        }

        static void Skip(Stream fs, long n)
        {
            // Comparing against the remaining length avoids overflow, and bad sizes cannot seek
            // past the end.
            if (n < 0 || n > fs.Length - fs.Position) throw new InvalidDataException("RAR 자료가 파일 밖을 가리킵니다(잘렸거나 손상).");
            fs.Position += n;
        }

        /// <summary>
        /// Loops over partial reads; a short count means the stream ended.
        /// </summary>
        static int ReadN(Stream s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) break;
                got += r;
            }
            return got;
        }

        public static void Transcode(string path, string password, Stream outs, RarPlain res, CancellationToken ct)
        {
            // Resets this thread's work budget and token, so each call gets a fresh allowance;
            // derivations run on the calling thread.
            _kdfWork = 0;
            _ct = ct;
            // Only the input file is disposed here; outs belongs to the caller. Results accumulate
            // in res in place.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                int kind = Kind(fs);
                if (kind == 5) Transcode5(fs, outs, password, res);
                else if (kind == 4) Transcode4(fs, outs, password, res);
                else throw new InvalidDataException("RAR 이 아닙니다.");
            }
        }
    }
}
