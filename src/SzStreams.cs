using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaltaLia
{
    /// <summary>Exactly size bytes of the inner stream: more is not read, fewer is damage.</summary>
    public sealed class SzExact : ReadStream
    {
        readonly Stream _s;
        long _left;
        public SzExact(Stream s, long size) { _s = s; _left = size; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once size bytes are read, this returns 0 even if the inner stream has more.
            if (_left <= 0 || count <= 0) return 0;
            int n = _s.Read(buffer, offset, (int)Math.Min(count, _left));
            if (n <= 0) throw new InvalidDataException("7z 자료가 적힌 크기보다 짧습니다(손상 또는 틀린 암호).");
            _left -= n;
            return n;
        }
        /// <summary>
        /// This stream owns the inner stream and disposes it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _s.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>A 7z branch-converter filter, decoding in place.</summary>
    public abstract class SzFilter
    {
        /// <summary>Decodes buf[0..len) found at stream position pos; returns how many bytes are final.</summary>
        public abstract int Decode(byte[] buf, int len, uint pos);
    }

    /// <summary>Runs a filter over the inner stream; bytes a filter holds back wait for more data.</summary>
    public sealed class SzFilterStream : ReadStream
    {
        readonly Stream _s;
        readonly SzFilter _f;
        readonly byte[] _buf = new byte[1 << 16];
        /// <summary>
        /// _out is at most _done, which is at most _have: bytes loaded, bytes final, and bytes
        /// already handed out.
        /// </summary>
        int _have, _done, _out;
        uint _pos;
        bool _eof;

        public SzFilterStream(Stream s, SzFilter filter) { _s = s; _f = filter; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_out == _done)
            {
                if (_eof && _out == _have) return 0;
                // Keep what was held back, then refill.
                Buffer.BlockCopy(_buf, _done, _buf, 0, _have - _done);
                _have -= _done; _out = _done = 0;
                // The buffer is filled before decoding so that only a short tail at most is held
                // back.
                while (!_eof && _have < _buf.Length)
                {
                    int n = _s.Read(_buf, _have, _buf.Length - _have);
                    if (n <= 0) _eof = true; else _have += n;
                }
                _done = _f.Decode(_buf, _have, _pos);
                // At the end of the input, held-back bytes pass through as they are.
                if (_eof) _done = _have;
                // Each call gets the absolute stream position of buf[0]; this uint wraps past 4
                // GiB like the filters' own arithmetic.
                _pos += (uint)_done;
                if (_done == 0 && _eof) return 0;
            }
            int c = Math.Min(count, _done - _out);
            Buffer.BlockCopy(_buf, _out, buffer, offset, c);
            _out += c;
            return c;
        }

        protected override void Dispose(bool disposing) { if (disposing) _s.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>x86 BCJ: E8/E9 call and jump targets back from absolute to relative.</summary>
    public sealed class SzX86 : SzFilter
    {
        static readonly bool[] Allowed = { true, true, true, false, true, false, false, false };
        static readonly int[] BitNo = { 0, 1, 2, 2, 3, 3, 3, 3 };
        uint _mask;
        static bool Ms(byte b) => b == 0 || b == 0xFF;

        public override int Decode(byte[] d, int len, uint pos)
        {
            // Fewer than 5 bytes cannot hold an opcode with its 4-byte target, so all of them
            // wait.
            if (len < 5) return 0;
            // Targets are relative to the end of the 5-byte instruction.
            uint ip = pos + 5;
            int i = 0, prev = -1;
            // The candidate mask is carried over from the tail of the previous call.
            uint mask = _mask & 7;
            for (;;)
            {
                while (i < len - 4 && (d[i] & 0xFE) != 0xE8) i++;
                // The last 4 bytes are not scanned; returning i holds them back so the next call
                // sees them whole.
                if (i >= len - 4) break;
                int gap = i - prev;
                // The mask records candidates among the last three bytes; a larger gap clears it.
                if (gap > 3) mask = 0;
                else
                {
                    mask = (mask << (gap - 1)) & 7;
                    if (mask != 0 && (!Allowed[mask] || Ms(d[i + 4 - BitNo[mask]])))
                    {
                        prev = i;
                        mask = ((mask << 1) & 7) | 1;
                        i++;
                        continue;
                    }
                }
                prev = i;
                // Only targets whose top byte is 0x00 or 0xFF are converted.
                if (Ms(d[i + 4]))
                {
                    uint src = (uint)(d[i + 4] << 24 | d[i + 3] << 16 | d[i + 2] << 8 | d[i + 1]);
                    uint dest;
                    for (;;)
                    {
                        // Example: pos 0, i 16, src 0x121 gives dest 0x121 − (5 + 16) = 0x10C.
                        dest = src - (ip + (uint)i);
                        if (mask == 0) break;
                        int idx = BitNo[mask] * 8;
                        if (!Ms((byte)(dest >> (24 - idx)))) break;
                        src = dest ^ (uint)((1L << (32 - idx)) - 1);
                    }
                    // The top byte becomes 0x00 or 0xFF, copied from bit 24 of dest.
                    d[i + 4] = (byte)~(((dest >> 24) & 1) - 1);
                    d[i + 3] = (byte)(dest >> 16);
                    d[i + 2] = (byte)(dest >> 8);
                    d[i + 1] = (byte)dest;
                    i += 5;
                }
                else
                {
                    mask = ((mask << 1) & 7) | 1;
                    i++;
                }
            }
            int g = i - prev;
            // The mask is shifted by the gap from the last candidate to where decoding stopped, so
            // the next call carries on from it.
            _mask = g > 3 ? 0 : (mask << (g - 1)) & 7;
            return i;
        }
    }

    /// <summary>ARM BL: 24-bit word offsets, relative to the instruction + 8.</summary>
    public sealed class SzArm : SzFilter
    {
        public override int Decode(byte[] d, int len, uint pos)
        {
            int i = 0;
            for (; i + 4 <= len; i += 4)
            {
                // Only words whose top byte is 0xEB are treated as BL.
                if (d[i + 3] != 0xEB) continue;
                uint src = (uint)(d[i + 2] << 16 | d[i + 1] << 8 | d[i]) << 2;
                // Example: pos 0, i 8, stored offset 0x10 gives src 0x40 and dest (0x40 − 16) >> 2
                // = 0xC.
                uint dest = (src - (pos + (uint)i + 8)) >> 2;
                d[i + 2] = (byte)(dest >> 16); d[i + 1] = (byte)(dest >> 8); d[i] = (byte)dest;
            }
            // i stays a multiple of 4; 1 to 3 trailing bytes are held back.
            return i;
        }
    }

    /// <summary>ARM Thumb BL pairs: 22-bit half-word offsets, relative to the instruction + 4.</summary>
    public sealed class SzArmt : SzFilter
    {
        public override int Decode(byte[] d, int len, uint pos)
        {
            int i = 0;
            for (; i + 4 <= len; i += 2)
            {
                if ((d[i + 1] & 0xF8) != 0xF0 || (d[i + 3] & 0xF8) != 0xF8) continue;
                uint src = (uint)((d[i + 1] & 7) << 19 | d[i] << 11 | (d[i + 3] & 7) << 8 | d[i + 2]) << 1;
                uint dest = (src - (pos + (uint)i + 4)) >> 1;
                d[i + 1] = (byte)(0xF0 | (dest >> 19) & 7);
                d[i] = (byte)(dest >> 11);
                d[i + 3] = (byte)(0xF8 | (dest >> 8) & 7);
                d[i + 2] = (byte)dest;
                // With the loop's step this skips the whole 4-byte pair once converted.
                i += 2;
            }
            return i;
        }
    }

    /// <summary>ARM64: BL offsets in words and ADRP page offsets (within ±512 MiB).</summary>
    public sealed class SzArm64 : SzFilter
    {
        public override int Decode(byte[] d, int len, uint pos)
        {
            int i = 0;
            for (; i + 4 <= len; i += 4)
            {
                uint pc = pos + (uint)i;
                uint ins = BitConverter.ToUInt32(d, i);
                if (ins >> 26 == 0x25)
                {
                    ins = 0x94000000 | ((ins - (pc >> 2)) & 0x03FFFFFF);
                }
                else if ((ins & 0x9F000000) == 0x90000000)
                {
                    uint src = ((ins >> 29) & 3) | ((ins >> 3) & 0x001FFFFC);
                    // ADRP offsets outside the range accepted here are left as they are.
                    if (((src + 0x00020000) & 0x001C0000) != 0) continue;
                    uint dest = src - (pc >> 12);
                    ins &= 0x9000001F;
                    ins |= (dest & 3) << 29;
                    ins |= (dest & 0x0003FFFC) << 3;
                    // Bit 17 of dest is sign-extended into the top three immhi bits.
                    ins |= (0u - (dest & 0x00020000)) & 0x00E00000;
                }
                else continue;
                d[i] = (byte)ins; d[i + 1] = (byte)(ins >> 8); d[i + 2] = (byte)(ins >> 16); d[i + 3] = (byte)(ins >> 24);
            }
            return i;
        }
    }

    /// <summary>Delta: each byte was stored as its difference from the byte dist before it.</summary>
    public sealed class SzDelta : SzFilter
    {
        readonly byte[] _hist;
        int _at;
        /// <summary>
        /// dist must be at least 1. The history starts at zero and carries across calls, so nothing
        /// is ever held back.
        /// </summary>
        public SzDelta(int dist) { _hist = new byte[dist]; }
        public override int Decode(byte[] d, int len, uint pos)
        {
            for (int i = 0; i < len; i++)
            {
                d[i] = (byte)(d[i] + _hist[_at]);
                _hist[_at] = d[i];
                if (++_at == _hist.Length) _at = 0;
            }
            return len;
        }
    }

    /// <summary>
    /// x86 BCJ2: the main stream with E8/E9/Jcc targets taken out into the call and jump streams;
    /// a range coder says for each candidate whether its target was taken out.
    /// </summary>
    public sealed class SzBcj2Stream : ReadStream
    {
        readonly Stream _main, _call, _jump, _rc;
        /// <summary>
        /// 256 probabilities are chosen by the byte before an E8, then one for E9 (256) and one for
        /// Jcc (257).
        /// </summary>
        readonly ushort[] _prob = new ushort[258];
        readonly byte[] _pend = new byte[4];
        int _pendAt = 4;
        uint _range = 0xFFFFFFFF, _code;
        long _outPos;
        readonly long _outSize;
        byte _prev;
        bool _started;

        public SzBcj2Stream(Stream main, Stream call, Stream jump, Stream rangeCoder, long outSize)
        {
            _main = main; _call = call; _jump = jump; _rc = rangeCoder; _outSize = outSize;
            // 1024 is half of the 11-bit scale (2048), so each bit starts as even odds.
            for (int i = 0; i < _prob.Length; i++) _prob[i] = 1024;
        }

        static byte One(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new InvalidDataException("BCJ2 자료가 중간에 끝났습니다(손상).");
            return (byte)b;
        }

        bool Bit(int i)
        {
            uint bound = (_range >> 11) * _prob[i];
            bool one;
            if (_code < bound) { _range = bound; _prob[i] += (ushort)((2048 - _prob[i]) >> 5); one = false; }
            else { _range -= bound; _code -= bound; _prob[i] -= (ushort)(_prob[i] >> 5); one = true; }
            // When the range falls below 2^24, it is shifted up and the next coder byte is pulled
            // in.
            if (_range < (1u << 24)) { _range <<= 8; _code = (_code << 8) | One(_rc); }
            return one;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The range coder is primed with 5 bytes on the first read.
            if (!_started) { for (int i = 0; i < 5; i++) _code = (_code << 8) | One(_rc); _started = true; }
            int n = 0;
            while (n < count && _outPos < _outSize)
            {
                // The 4 target bytes of a converted call are sent out before the main stream is
                // read again.
                if (_pendAt < 4) { buffer[offset + n++] = _pend[_pendAt++]; _outPos++; continue; }
                byte b = One(_main);
                buffer[offset + n++] = b; _outPos++;
                bool cand = (b & 0xFE) == 0xE8 || _prev == 0x0F && (b & 0xF0) == 0x80;
                // The very last output byte is never tested, so no coder bit is spent on it.
                if (!cand || _outPos == _outSize) { _prev = b; continue; }
                if (!Bit(b == 0xE8 ? _prev : b == 0xE9 ? 256 : 257)) { _prev = b; continue; }
                var s = b == 0xE8 ? _call : _jump;
                // Targets are stored big-endian in the call and jump streams and are written out
                // little-endian.
                uint src = (uint)(One(s) << 24 | One(s) << 16 | One(s) << 8 | One(s));
                // _outPos already counts the opcode, so the target is relative to the end of the
                // 4-byte field. Example: _outPos 100, src 0x200 gives dest 0x200 − 104 = 0x19C.
                uint dest = src - (uint)(_outPos + 4);
                _pend[0] = (byte)dest; _pend[1] = (byte)(dest >> 8); _pend[2] = (byte)(dest >> 16); _pend[3] = (byte)(dest >> 24);
                // The next byte is judged against the last target byte, not against the opcode.
                _prev = _pend[3];
                _pendAt = 0;
            }
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _main.Dispose(); _call.Dispose(); _jump.Dispose(); _rc.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>7z's PPMd (variant H) through Ppmd7: props hold the order and the model size.</summary>
    public sealed class SzPpmdStream : ReadStream
    {
        readonly Stream _s;
        readonly Ppmd7 _ppmd;
        long _left;

        public SzPpmdStream(Stream s, byte[] props, long outSize)
        {
            if (props.Length < 5) throw SevenZip.Bad();
            uint mem = BitConverter.ToUInt32(props, 1);
            // The order must be 2 to 64 and the memory at least 2 KiB.
            if (props[0] < 2 || props[0] > 64 || mem < (1u << 11) || mem > 0xFFFFFFFF - 12 * 3) throw new UnsupportedArchiveException("PPMd 설정이 잘못됐습니다.");
            _s = s; _left = outSize;
            _ppmd = new Ppmd7(mem, props[0], s);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            // The end is set by outSize and not by the end of the input.
            while (n < count && _left > 0)
            {
                int sym = _ppmd.DecodeSymbol();
                if (sym < 0) throw new InvalidDataException("PPMd 자료가 손상됐습니다.");
                buffer[offset + n++] = (byte)sym;
                _left--;
            }
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _ppmd.Dispose(); _s.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 7z AES-256-CBC. The key is SHA-256 over 2^power rounds of salt + password (UTF-16LE) + an
    /// 8-byte round counter; props: power and flags, sizes of salt and IV, then salt and IV.
    /// </summary>
    public static class SzAes
    {
        static readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>();

        public static Stream Open(Stream s, byte[] props, string password)
        {
            // A missing password is reported as a wrong one so the caller can ask for it.
            if (password == null) throw new WrongPasswordException();
            if (props.Length < 1) throw SevenZip.Bad();
            int power = props[0] & 0x3F;
            var salt = new byte[0];
            var iv = new byte[16];
            if ((props[0] & 0xC0) != 0)
            {
                if (props.Length < 2) throw SevenZip.Bad();
                // Each length is one bit of the first byte plus a nibble of the second. Example:
                // 0xD3 and 0xF0 give power 19, a 16-byte salt and a 1-byte IV; a short IV is
                // zero-padded at its end.
                int saltLen = (props[0] >> 7 & 1) + (props[1] >> 4), ivLen = (props[0] >> 6 & 1) + (props[1] & 0x0F);
                if (props.Length < 2 + saltLen + ivLen) throw SevenZip.Bad();
                salt = new byte[saltLen];
                Buffer.BlockCopy(props, 2, salt, 0, saltLen);
                Buffer.BlockCopy(props, 2 + saltLen, iv, 0, ivLen);
            }
            // The round count is capped at 2^24; 0x3F is the special no-hash form.
            if (power > 24 && power != 0x3F) throw new UnsupportedArchiveException("7z 암호 열쇠 반복 수가 너무 큽니다.");
            var aes = Aes.Create();
            // No padding is removed, so the output is exactly as long as the ciphertext.
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
            aes.Key = Key(Encoding.Unicode.GetBytes(password), salt, power);
            aes.IV = iv;
            return new CryptoStream(s, aes.CreateDecryptor(), CryptoStreamMode.Read);
        }

        static byte[] Key(byte[] pw, byte[] salt, int power)
        {
            // The cache is process-wide, keyed by power, salt and password, and never emptied.
            string id = power + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(pw);
            lock (Keys) if (Keys.TryGetValue(id, out var hit)) return hit;
            var key = new byte[32];
            if (power == 0x3F)
            {
                // Salt then password fill the key, cut at 32 bytes; the rest stays zero.
                Buffer.BlockCopy(salt, 0, key, 0, Math.Min(salt.Length, 32));
                Buffer.BlockCopy(pw, 0, key, salt.Length, Math.Min(pw.Length, 32 - Math.Min(salt.Length, 32)));
            }
            else
            {
                // Many rounds are hashed per call: each unit is salt + password + counter.
                int unit = salt.Length + pw.Length + 8, per = Math.Max(1, 65536 / unit);
                // Example: a 16-byte salt and password "ab" (4 bytes) give unit 28, per 2340, and
                // a 65520-byte block.
                var block = new byte[unit * per];
                for (int u = 0; u < per; u++) { Buffer.BlockCopy(salt, 0, block, u * unit, salt.Length); Buffer.BlockCopy(pw, 0, block, u * unit + salt.Length, pw.Length); }
                using (var sha = SHA256.Create())
                {
                    long rounds = 1L << power, done = 0;
                    while (done < rounds)
                    {
                        int take = (int)Math.Min(per, rounds - done);
                        for (int u = 0; u < take; u++)
                        {
                            long c = done + u;
                            int at = u * unit + unit - 8;
                            // The round counter is written as 8 bytes, little-endian.
                            for (int k = 0; k < 8; k++) block[at + k] = (byte)(c >> (8 * k));
                        }
                        // One call hashes a whole batch: 2^19 rounds at per 2340 take 225 calls.
                        sha.TransformBlock(block, 0, take * unit, null, 0);
                        done += take;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    key = sha.Hash;
                }
            }
            lock (Keys) Keys[id] = key;
            return key;
        }
    }
}
