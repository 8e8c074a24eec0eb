using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace GaltaLia
{
    /// <summary>What RarCrypt learned while it rewrote an encrypted RAR into a plain one.</summary>
    public sealed class RarPlain
    {
        public bool Rar5;
        /// <summary>Names of entries whose password check failed.</summary>
        public List<string> BadPassword = new List<string>();
        public List<string> Warnings = new List<string>();
        /// <summary>Indexes (file headers in order) of the entries that were encrypted.</summary>
        public HashSet<int> EncryptedEntries = new HashSet<int>();
        /// <summary>Per entry index, the check that replaces its CRC (RAR5's MAC of the CRC).</summary>
        public Dictionary<int, Func<uint, bool>> CrcChecks = new Dictionary<int, Func<uint, bool>>();
    }

    /// <summary>
    /// A bounded pipe between one writer thread and one reader. Write waits while it is full, Read
    /// while it is empty. Complete ends the writing side; the reader disposing it stops the writer.
    /// </summary>
    public sealed class BlockingPipe : ReadStream
    {
        readonly byte[] _ring;
        int _start, _count;
        bool _completed, _closed;

        public BlockingPipe(int capacity) { _ring = new byte[capacity]; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_ring)
            {
                while (count > 0)
                {
                    while (_count == _ring.Length && !_closed) Monitor.Wait(_ring);
                    if (_closed) throw new OperationCanceledException("읽는 쪽이 파이프를 닫았습니다.");
                    int at = (_start + _count) % _ring.Length;
                    int n = Math.Min(count, Math.Min(_ring.Length - _count, _ring.Length - at));
                    Buffer.BlockCopy(buffer, offset, _ring, at, n);
                    _count += n; offset += n; count -= n;
                    Monitor.PulseAll(_ring);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_ring)
            {
                while (_count == 0 && !_completed && !_closed) Monitor.Wait(_ring);
                if (_count == 0) return 0;
                int n = Math.Min(count, Math.Min(_count, _ring.Length - _start));
                Buffer.BlockCopy(_ring, _start, buffer, offset, n);
                _start = (_start + n) % _ring.Length;
                _count -= n;
                Monitor.PulseAll(_ring);
                return n;
            }
        }

        /// <summary>
        /// No more writes: the reader gets the end of the data. Why the writer stopped (error) reaches
        /// the caller through the writer itself (RarProducer.Error), not through the data.
        /// </summary>
        public void Complete(Exception error)
        {
            lock (_ring) { _completed = true; Monitor.PulseAll(_ring); }
        }

        protected override void Dispose(bool disposing)
        {
            lock (_ring) { _closed = true; _count = 0; Monitor.PulseAll(_ring); }
            base.Dispose(disposing);
        }

        public override bool CanWrite => true;
    }

    public sealed class Rar4Entry
    {
        public string Name;
        /// <summary>The count of file headers before this one, as RarCrypt numbers them.</summary>
        public int Index;
        public bool IsDir, IsLink, Solid;
        public int Method, UnpVer;
        public long UnpSize;
        /// <summary>The CRC of the whole file: a split file takes it from its last part.</summary>
        public uint Crc;
        public DateTime MTimeUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Walks the blocks of a RAR 1.5–4 archive (one file, a joined set of volumes, or a plain
    /// pipe from RarCrypt) reading forward only.
    /// </summary>
    public sealed class Rar4Reader
    {
        static readonly byte[] Sig = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
        readonly Stream _s;
        readonly byte[] _skip = new byte[65536];
        int _files;
        Rar4Entry _cur;
        long _left;          // packed bytes of the current part not yet read
        bool _more;          // the current file goes on in the next volume

        public Rar4Reader(Stream s) { _s = s; }

        static InvalidDataException Bad() { return new InvalidDataException("RAR 머리가 손상됐습니다."); }

        public static bool IsRar4(string path) { return MainFlags(path) >= 0; }

        public static bool IsSolidRar4(string path) { int f = MainFlags(path); return f >= 0 && (f & 0x0008) != 0; }

        /// <summary>The main header's flags, or -1 for no RAR4.</summary>
        static int MainFlags(string path)
        {
            try
            {
                var b = new byte[14];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16))
                    if (SevenZip.ReadUpTo(fs, b) < 14) return -1;
                for (int i = 0; i < Sig.Length; i++) if (b[i] != Sig[i]) return -1;
                return b[9] == 0x73 ? BitConverter.ToUInt16(b, 10) : -1;
            }
            catch (IOException) { return -1; }
            catch (UnauthorizedAccessException) { return -1; }
        }

        /// <summary>A whole block header, or null at the end of the data.</summary>
        byte[] ReadHeader()
        {
            var first = new byte[7];
            int n = SevenZip.ReadUpTo(_s, first);
            if (n == 0) return null;
            if (n < 7) throw Bad();
            int size = BitConverter.ToUInt16(first, 5);
            if (size < 7) throw Bad();
            var rest = new byte[size - 7];
            if (SevenZip.ReadUpTo(_s, rest) < rest.Length) throw Bad();
            var h = new byte[size];
            Buffer.BlockCopy(first, 0, h, 0, 7);
            Buffer.BlockCopy(rest, 0, h, 7, rest.Length);
            // The marker block has a fixed "CRC"; every other header's CRC covers it from byte 2.
            if (h[2] != 0x72 && (Crc32.Update(0, h, 2, size - 2) & 0xFFFF) != BitConverter.ToUInt16(h, 0)) throw Bad();
            return h;
        }

        /// <summary>
        /// The bytes that follow a block header: ADD_SIZE when flagged, with the high 32 bits of a
        /// file or service block (0x74, 0x7A) that has the large flag.
        /// </summary>
        static long DataSize(byte[] h, int type, int flags)
        {
            long add = (flags & 0x8000) != 0 && h.Length >= 11 ? BitConverter.ToUInt32(h, 7) : 0;
            if ((type == 0x74 || type == 0x7A) && (flags & 0x0100) != 0 && h.Length >= 36) add |= (long)BitConverter.ToUInt32(h, 32) << 32;
            return add;
        }

        void Skip(long n)
        {
            while (n > 0)
            {
                int r = _s.Read(_skip, 0, (int)Math.Min(_skip.Length, n));
                if (r <= 0) throw new InvalidDataException("RAR 자료가 중간에 끝났습니다(잘렸거나 손상).");
                n -= r;
            }
        }

        /// <summary>The next file entry, or null at the end of the archive.</summary>
        public Rar4Entry Next()
        {
            while (_cur != null && (_left > 0 || _more))
            {
                Skip(_left); _left = 0;
                if (_more && !NextPart()) break;
            }
            _cur = null; _more = false; _left = 0;
            for (;;)
            {
                var h = ReadHeader();
                if (h == null) return null;
                int type = h[2], flags = BitConverter.ToUInt16(h, 3);
                long size = DataSize(h, type, flags);
                if (type == 0x74 && h.Length >= 32)
                {
                    var e = Parse(h, flags);
                    e.Index = _files++;
                    // A file continued from a volume before this one cannot be read from here.
                    if ((flags & 0x01) != 0) { Skip(size); continue; }
                    _cur = e; _left = size; _more = (flags & 0x02) != 0;
                    return e;
                }
                if (type == 0x7B && (flags & 0x0001) == 0) return null;
                Skip(size);
            }
        }

        static Rar4Entry Parse(byte[] h, int flags)
        {
            long unp = BitConverter.ToUInt32(h, 11);
            int hostOs = h[15];
            uint attr = BitConverter.ToUInt32(h, 28);
            int nameLen = BitConverter.ToUInt16(h, 26);
            int at = 32;
            if ((flags & 0x0100) != 0)
            {
                if (h.Length < 40) throw Bad();
                unp |= (long)BitConverter.ToUInt32(h, 36) << 32;
                at = 40;
            }
            if (at + nameLen > h.Length) throw Bad();
            var e = new Rar4Entry
            {
                Name = Name(h, at, nameLen, (flags & 0x0200) != 0),
                Crc = BitConverter.ToUInt32(h, 16),
                UnpVer = h[24],
                Method = h[25],
                UnpSize = unp,
                Solid = (flags & 0x0010) != 0,
                IsDir = (flags & 0xE0) == 0xE0,
                // Unix mode bits S_IFLNK, or the Windows reparse-point attribute.
                IsLink = hostOs == 3 && (attr & 0xF000) == 0xA000 || hostOs == 2 && (attr & 0x400) != 0,
                MTimeUtc = Extractor.DosToUtc(BitConverter.ToUInt32(h, 20)),
            };
            return e;
        }

        /// <summary>
        /// A Unicode name follows the OEM name after a zero byte, packed against it: each two-bit
        /// op takes a byte with the high byte 0, a byte with the stored high byte, a whole UTF-16
        /// unit, or a run copied from the OEM name (with a correction added to the low byte).
        /// </summary>
        static string Name(byte[] h, int at, int len, bool unicode)
        {
            int zero = Array.IndexOf(h, (byte)0, at, len);
            if (!unicode || zero < 0) return Plain(h, at, len);
            int oemLen = zero - at;
            int p = zero + 1, end = at + len;
            var sb = new StringBuilder();
            if (p >= end) return Plain(h, at, oemLen);
            int high = h[p++] << 8, flagBits = 0, ops = 0;
            while (p < end)
            {
                if (flagBits == 0) { ops = h[p++]; flagBits = 8; }
                int op = ops >> 6;
                ops = (ops << 2) & 0xFF; flagBits -= 2;
                if (op == 0) { if (p >= end) break; sb.Append((char)h[p++]); }
                else if (op == 1) { if (p >= end) break; sb.Append((char)(high | h[p++])); }
                else if (op == 2) { if (p + 1 >= end) break; sb.Append((char)(h[p] | h[p + 1] << 8)); p += 2; }
                else
                {
                    if (p >= end) break;
                    int run = h[p++];
                    if ((run & 0x80) != 0)
                    {
                        if (p >= end) break;
                        int fix = h[p++];
                        for (run = (run & 0x7F) + 2; run > 0 && sb.Length < oemLen; run--)
                            sb.Append((char)(high | (h[at + sb.Length] + fix) & 0xFF));
                    }
                    else for (run += 2; run > 0 && sb.Length < oemLen; run--) sb.Append((char)h[at + sb.Length]);
                }
            }
            return sb.ToString();
        }

        /// <summary>A name without its Unicode form: UTF-8 when it reads as such (RAR for Unix), else CP949.</summary>
        static string Plain(byte[] h, int at, int len)
        {
            try { return Extractor.Utf8Strict.GetString(h, at, len); }
            catch (DecoderFallbackException) { return ZipReader.Cp949.GetString(h, at, len); }
        }

        /// <summary>Moves to the rest of a split file in the next volume; false if the data ended.</summary>
        bool NextPart()
        {
            for (;;)
            {
                var h = ReadHeader();
                if (h == null) return false;
                int type = h[2], flags = BitConverter.ToUInt16(h, 3);
                if (type == 0x74 && h.Length >= 32)
                {
                    if ((flags & 0x01) == 0) throw new InvalidDataException("RAR 의 다음 조각이 이어지지 않습니다.");
                    _left = DataSize(h, type, flags);
                    _more = (flags & 0x02) != 0;
                    if (!_more) _cur.Crc = BitConverter.ToUInt32(h, 16);
                    return true;
                }
                Skip(DataSize(h, type, flags));
            }
        }

        /// <summary>The current entry's packed bytes, through every volume it spans.</summary>
        public Stream OpenData() { return new Data(this); }

        sealed class Data : ReadStream
        {
            readonly Rar4Reader _r;
            public Data(Rar4Reader r) { _r = r; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                while (_r._left == 0 && _r._more) if (!_r.NextPart()) throw new InvalidDataException("RAR 의 다음 조각이 없습니다.");
                if (_r._left == 0 || count <= 0) return 0;
                int n = _r._s.Read(buffer, offset, (int)Math.Min(count, _r._left));
                if (n <= 0) throw new InvalidDataException("RAR 자료가 중간에 끝났습니다(잘렸거나 손상).");
                _r._left -= n;
                return n;
            }
        }
    }

    /// <summary>The unpacked bytes of the file Rar29Unpack was started on.</summary>
    internal sealed class Rar29Stream : ReadStream
    {
        readonly Rar29Unpack _u;
        public Rar29Stream(Rar29Unpack u) { _u = u; }
        public override int Read(byte[] buffer, int offset, int count) => _u.Read(buffer, offset, count);
    }
}
