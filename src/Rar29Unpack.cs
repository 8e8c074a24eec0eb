/*
 * Decompresses data in the RAR 2.9 block format from a packed stream, one file at a time. Input
 * bits feed either Huffman-coded LZ blocks or PPM-coded blocks, and both write into a shared 4 MiB
 * circular window. WriteBuf moves finished window bytes into an output queue, capped at the
 * declared unpacked size. On the way, any filter blocks announced by embedded VM code are replaced
 * with the output of a built-in filter chosen from a fixed set. Callers call StartFile for each
 * file, then call Read repeatedly; Read drives Step, which drives Iter. A solid file keeps the
 * window, distances, tables and filter types from the previous file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// RAR 1.5~4 자료를 푸는 도구.
    /// System.IO.Compression 에는 RAR 이 없다.
    /// </summary>
    internal sealed class Rar29Unpack : IDisposable
    {
        /// <summary>
        /// Alphabet sizes of the five Huffman tables: NC for literal/length codes (256 literals
        /// plus control codes 256–270 and 28 length codes from 271), DC for distance slots, LDC for
        /// low distance bits, RC for repeat-match lengths, and BC for the code-length code that
        /// transmits the other four.
        /// </summary>
        const int NC = 299;
        const int DC = 60;
        const int LDC = 17;
        const int RC = 28;
        const int BC = 20;
        /// <summary>
        /// The four main tables are sent as one run of lengths in this order: 299 + 60 + 17 + 28 =
        /// 404 entries. The BC table is sent separately before them.
        /// </summary>
        const int TableSize = NC + DC + LDC + RC;
        /// <summary>
        /// The window size is a power of two, so every window index wraps with &amp; WinMask
        /// instead of a modulo.
        /// </summary>
        const int WinSize = 0x400000, WinMask = WinSize - 1;
        /// <summary>
        /// Size of the filter work area. E8 and Itanium blocks may use all of it; delta, RGB and
        /// audio blocks are limited to half, because their output is written after the input.
        /// </summary>
        const int VmMemSize = 0x40000;
        const int MaxFilters = 1024;
        const int MaxChannels = 1024;

        /// <summary>
        /// FtNone marks VM code that matched no known filter, and Run throws for it.
        /// </summary>
        const int FtNone = 0, FtE8 = 1, FtE8E9 = 2, FtItanium = 3, FtDelta = 4,
                  FtRgb = 5, FtAudio = 6;

        /// <summary>
        /// Base lengths for the length codes, with LBits holding the extra bits for each. Each base
        /// is the previous base plus 2^previous bits. Example: index 12 has base 16 and 2 extra
        /// bits; Iter adds 3, giving lengths 19..22.
        /// </summary>
        static readonly byte[] LDecode =
        {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, 16, 20, 24, 28,
            32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224
        };
        static readonly byte[] LBits =
        {
            0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2,
            3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5
        };
        /// <summary>
        /// Short-distance codes 263..270 are decoded with these tables. Example: code 266 is index
        /// 3, base 16 with 4 bits, plus 1, giving distances 17..32.
        /// </summary>
        static readonly byte[] SDDecode = { 0, 4, 8, 16, 32, 64, 128, 192 };
        static readonly byte[] SDBits = { 2, 2, 3, 4, 5, 6, 6, 6 };
        /// <summary>
        /// Filled by the static constructor, which sets a base value and an extra-bit count for
        /// each of the 60 distance slots.
        /// </summary>
        static readonly uint[] DDecode = new uint[DC];
        static readonly byte[] DBits = new byte[DC];

        static Rar29Unpack()
        {
            // counts[b] is how many slots take b extra bits: 4 + 15×2 + 14 + 0 + 12 = 60 = DC.
            // Each slot starts where the previous one's range ended, so the ranges are contiguous.
            // Example: slots 0..3 get bases 0..3, slots 4 and 5 get 4 and 6, and slots 6 and 7 get
            // 8 and 12.
            int[] counts = { 4, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 14, 0, 12 };
            uint dist = 0;
            int slot = 0;
            for (int bits = 0; bits < counts.Length; bits++)
            {
                for (int j = 0; j < counts[bits]; j++)
                {
                    DDecode[slot] = dist;
                    DBits[slot] = (byte)bits;
                    slot++;
                    dist += 1u << bits;
                }
            }
        }

        /// <summary>
        /// Canonical Huffman decode table. Len[i] is the left-justified 16-bit limit below which
        /// every code of length ≤ i falls. Pos[i] is the index in Num of the first symbol with
        /// length i. Num lists symbols sorted by code length, then by symbol.
        /// </summary>
        class Huff
        {
            public readonly ushort[] Num;
            public readonly uint[] Len = new uint[16];
            public readonly uint[] Pos = new uint[16];
            public readonly int Max;
            public Huff(int n) { Num = new ushort[n]; Max = n; }
        }

        readonly Huff LD = new Huff(NC), DD = new Huff(DC), LDD = new Huff(LDC),
                      RD = new Huff(RC), BD = new Huff(BC);
        /// <summary>
        /// Lengths from the previous table read. New lengths arrive as deltas modulo 16 against
        /// these, and ReadTables clears them unless the block header asks to keep them.
        /// </summary>
        readonly byte[] _oldTable = new byte[TableSize];
        readonly byte[] _win = new byte[WinSize];
        /// <summary>
        /// The four most recent match distances, newest at index 0, used by codes 258..262.
        /// </summary>
        readonly uint[] _oldDist = new uint[4];
        /// <summary>
        /// _unpPtr is where the decoder writes next. _wrPtr is the first window byte not yet passed
        /// to Emit. The bytes between them are pending output.
        /// </summary>
        int _unpPtr, _wrPtr;
        uint _lastLength;
        /// <summary>
        /// _prevLowDist and _lowDistRep let LDD code 16 reuse the last low distance bits for
        /// several matches; both reset at each new LZ table.
        /// </summary>
        uint _prevLowDist;
        int _lowDistRep;
        bool _tablesRead;
        bool _ppmBlock;
        Ppmd7 _ppm;
        /// <summary>
        /// Byte value that introduces a control sequence in PPM blocks. A PPM header can change it.
        /// </summary>
        int _ppmEsc = 2;
        /// <summary>
        /// Filter index reused when a VM code record does not name an index explicitly.
        /// </summary>
        int _lastFilter;
        /// <summary>
        /// _filterTypes and _oldFilterLen are indexed by filter number and outlive single blocks.
        /// _stack holds pending filter instances in order. WriteBuf sets entries to null after
        /// running them, and AddVMCode removes the nulls.
        /// </summary>
        readonly List<int> _filterTypes = new List<int>();
        readonly List<uint> _oldFilterLen = new List<uint>();
        readonly List<Filter> _stack = new List<Filter>();
        readonly byte[] _vm = new byte[VmMemSize + 8];

        /// <summary>
        /// One pending filter run. BlockStart is a window position, Parent is the filter number,
        /// and R holds seven register values. Run reads the block length from R[4] and its
        /// parameters from R[0] and R[1].
        /// </summary>
        sealed class Filter
        {
            public uint BlockStart, BlockLength;
            public bool NextWindow;
            public int Parent;
            public int Type;
            public readonly uint[] R = new uint[7];
        }

        /// <summary>
        /// Bit reader over a VM code record, using the same MSB-first layout as GetBits. Reads past
        /// the array return zero bytes.
        /// </summary>
        sealed class Bits
        {
            readonly byte[] _b;
            int _addr, _bit;

            public Bits(byte[] b) { _b = b; }

            public int Addr { get { return _addr; } }

            byte At(int i) { return i < _b.Length ? _b[i] : (byte)0; }

            public uint Get()
            {
                // Takes 24 bits from three bytes and shifts so the 16 bits starting at _bit are
                // returned. Example: with _bit = 3, it shifts right by 5 and masks to 16 bits.
                uint v = ((uint)At(_addr) << 16) | ((uint)At(_addr + 1) << 8) | At(_addr + 2);
                return (v >> (8 - _bit)) & 0xffff;
            }

            public void Add(int n)
            {
                n += _bit;
                _addr += n >> 3;
                _bit = n & 7;
            }

            /// <summary>
            /// True when reading `more` bytes from the current address would reach offset 0x8000.
            /// </summary>
            public bool Over(int more) { return _addr + more >= 0x8000; }

            /// <summary>
            /// Reads a variable-length number with a 2-bit prefix. 00 gives 4 bits (6 consumed). 10
            /// gives the next 16 bits, and 11 gives 32 bits read as two halves. 01 gives 8 bits,
            /// unless the 4 bits after the prefix are zero: then the following 8 bits are
            /// sign-extended as 0xffffff00 | byte, 14 bits consumed. Example: 01 0000 11111111
            /// yields 0xffffffff.
            /// </summary>
            public uint Data()
            {
                uint v = Get();
                switch (v & 0xc000)
                {
                    case 0:
                        Add(6);
                        return (v >> 10) & 15;
                    case 0x4000:
                        if ((v & 0x3c00) == 0)
                        {
                            v = 0xffffff00 | ((v >> 2) & 0xff);
                            Add(14);
                        }
                        else
                        {
                            v = (v >> 6) & 0xff;
                            Add(10);
                        }
                        return v;
                    case 0x8000:
                        Add(2);
                        v = Get();
                        Add(16);
                        return v;
                    default:
                        Add(2);
                        v = Get() << 16;
                        Add(16);
                        v |= Get();
                        Add(16);
                        return v;
                }
            }
        }

        // ---- 입력 비트 읽기 -------------------------------------------------
        readonly byte[] _in = new byte[0x10040];
        /// <summary>
        /// Packed input comes from _src into _in. The 0x40 bytes kept free at the end of _in let
        /// GetBits read three bytes ahead without a bounds check.
        /// </summary>
        Stream _src;
        /// <summary>
        /// _inAddr is the byte position, _inBit the bit offset 0..7 within it, and _inLen the
        /// number of valid bytes in _in.
        /// </summary>
        int _inAddr, _inBit, _inLen;
        bool _srcEnd;

        void Fill()
        {
            // Refills only when 0x40 or fewer unread bytes remain. Unread bytes move to the front,
            // then the source is read until the buffer is full (keeping the margin) or the source
            // ends.
            if (_srcEnd || _inLen - _inAddr > 0x40) return;
            int left = _inLen - _inAddr;
            // If _inAddr has run past _inLen, left is negative and nothing is kept.
            if (left > 0)
                Buffer.BlockCopy(_in, _inAddr, _in, 0, left);
            else
                left = 0;
            _inLen = left;
            _inAddr = 0;
            while (_inLen < _in.Length - 0x40)
            {
                int r = _src.Read(_in, _inLen, _in.Length - 0x40 - _inLen);
                if (r <= 0) { _srcEnd = true; break; }
                _inLen += r;
            }
            // Zeroing the tail means reads past the real data see zero bits.
            Array.Clear(_in, _inLen, _in.Length - _inLen);
        }

        void CheckOver()
        {
            // After the source ends, the decoder may read up to 16 bytes of zero padding. Going
            // further means the data is truncated or corrupt.
            if (_srcEnd && _inAddr > _inLen + 16) throw Bad();
        }

        /// <summary>
        /// Peeks at the next 16 bits without consuming them; AddBits does the consuming. Example:
        /// with _inBit = 0, this is the next two bytes, big-endian.
        /// </summary>
        uint GetBits()
        {
            uint v = ((uint)_in[_inAddr] << 16) | ((uint)_in[_inAddr + 1] << 8)
                     | _in[_inAddr + 2];
            return (v >> (8 - _inBit)) & 0xffff;
        }

        void AddBits(int n)
        {
            n += _inBit;
            _inAddr += n >> 3;
            _inBit = n & 7;
        }

        /// <summary>
        /// Byte-aligned read for the PPM decoder. It ignores _inBit, so callers must be aligned
        /// first; ReadTables aligns before PpmInit.
        /// </summary>
        int GetByte()
        {
            Fill();
            if (_inAddr >= _inLen)
            {
                _inAddr++; // 끝을 넘어가면 0을 돌려주고, 넘어간 만큼은 CheckOver 가 따진다.
                CheckOver();
                return 0;
            }
            return _in[_inAddr++];
        }

        // ---- 허프만 표 ------------------------------------------------------
        static void MakeTable(byte[] lens, int off, Huff h)
        {
            // Only the low 4 bits of each length count, and length 0 means the symbol is unused.
            var count = new uint[16];
            for (int i = 0; i < h.Max; i++) count[lens[off + i] & 15]++;
            count[0] = 0;
            Array.Clear(h.Num, 0, h.Num.Length);
            h.Pos[0] = 0;
            h.Len[0] = 0;
            uint upper = 0;
            for (int i = 1; i < 16; i++)
            {
                upper += count[i];
                // Canonical code assignment: upper accumulates the code count and doubles per
                // length. Example: lengths {1,2,2} give Len[1] = 0x8000 and Len[2] = 0x10000, with
                // Pos[1] = 0 and Pos[2] = 1. Num becomes {0, 1, 2}.
                h.Len[i] = upper << (16 - i);
                upper *= 2;
                h.Pos[i] = h.Pos[i - 1] + count[i - 1];
            }
            // Fills Num using a copy, so Pos keeps the first index of each length for Decode.
            var copy = (uint[])h.Pos.Clone();
            for (int i = 0; i < h.Max; i++)
            {
                int l = lens[off + i] & 15;
                if (l != 0) h.Num[copy[l]++] = (ushort)i;
            }
        }

        uint Decode(Huff h)
        {
            // Finds the shortest length whose limit exceeds the peeked value, or 15. The offset
            // within that length gives the Num index. Example with lengths {1,2,2}: a peek of
            // 0xC000 passes Len[1] but is below Len[2], so the length is 2, the offset is (0xC000
            // − 0x8000) >> 14 = 1, and the symbol is Num[2] = 2.
            uint num = GetBits() & 0xfffe;
            int bit = 15;
            for (int i = 1; i < 15; i++)
                if (num < h.Len[i]) { bit = i; break; }
            AddBits(bit);
            uint dist = (num - h.Len[bit - 1]) >> (16 - bit);
            uint pos = h.Pos[bit] + dist;
            // An index outside the table falls back to Num[0] rather than throwing.
            if (pos >= h.Max) pos = 0;
            return h.Num[pos];
        }

        // ---- 표 읽기 --------------------------------------------------------
        bool ReadTables()
        {
            // Tables always start on a byte boundary. Bit 15 of the header selects a PPM block.
            // Bit 14 clear means the previous lengths are cleared before deltas are applied.
            Fill();
            AddBits((8 - _inBit) & 7);
            uint bits = GetBits();
            if ((bits & 0x8000) != 0)
            {
                _ppmBlock = true;
                return PpmInit();
            }
            _ppmBlock = false;
            _prevLowDist = 0;
            _lowDistRep = 0;
            if ((bits & 0x4000) == 0)
                Array.Clear(_oldTable, 0, _oldTable.Length);
            AddBits(2);
            var bd = new byte[BC];
            // Reads 20 code-length code lengths of 4 bits each. The value 15 is an escape: if the
            // next nibble is 0, the length is a literal 15; otherwise nibble + 2 zeros follow.
            // Example: 15 then 3 writes five zeros.
            for (int i = 0; i < BC; i++)
            {
                int len = (int)(GetBits() >> 12);
                AddBits(4);
                if (len == 15)
                {
                    int zero = (int)(GetBits() >> 12);
                    AddBits(4);
                    if (zero == 0) bd[i] = 15;
                    else
                    {
                        zero += 2;
                        while (zero-- > 0 && i < BC)
                            bd[i++] = 0;
                        // Undoes the extra step taken by the zero-fill loop, because the for loop
                        // increments i again.
                        i--;
                    }
                }
                else bd[i] = (byte)len;
            }
            MakeTable(bd, 0, BD);

            var table = new byte[TableSize];
            for (int i = 0; i < TableSize;)
            {
                Fill();
                CheckOver();
                uint num = Decode(BD);
                // Symbols 0..15 add to the old length modulo 16. Symbols 16 and 17 repeat the
                // previous length 3..10 or 11..138 times. Symbols 18 and 19 write that many zeros.
                if (num < 16)
                {
                    table[i] = (byte)((num + _oldTable[i]) & 15);
                    i++;
                }
                else if (num < 18)
                {
                    int n;
                    if (num == 16) { n = (int)(GetBits() >> 13) + 3; AddBits(3); }
                    else { n = (int)(GetBits() >> 9) + 11; AddBits(7); }
                    // A repeat needs an earlier length, so a repeat at position 0 fails the table
                    // read.
                    if (i == 0) return false;
                    while (n-- > 0 && i < TableSize)
                    {
                        table[i] = table[i - 1];
                        i++;
                    }
                }
                else
                {
                    int n = num == 18 ? (int)(GetBits() >> 13) + 3 : (int)(GetBits() >> 9) + 11;
                    AddBits(num == 18 ? 3 : 7);
                    while (n-- > 0 && i < TableSize)
                        table[i++] = 0;
                }
            }
            _tablesRead = true;
            CheckOver();
            MakeTable(table, 0, LD);
            MakeTable(table, NC, DD);
            MakeTable(table, NC + DC, LDD);
            MakeTable(table, NC + DC + LDC, RD);
            // Saved so the next table read can apply its deltas to these lengths.
            Buffer.BlockCopy(table, 0, _oldTable, 0, TableSize);
            return true;
        }

        /// <summary>
        /// The control byte works as follows. Bit 5 restarts the model, using the next byte as
        /// memory size in MiB minus 1. Bit 6 sets a new escape byte. The low 5 bits give the order
        /// minus 1. Without a restart the existing model continues, and if there is none the read
        /// fails.
        /// </summary>
        bool PpmInit()
        {
            int ctl = GetByte();
            bool reset = (ctl & 0x20) != 0;
            int maxmb = 0;
            if (reset) maxmb = GetByte();
            else if (_ppm == null) return false;
            if ((ctl & 0x40) != 0) _ppmEsc = GetByte();
            if (reset)
            {
                int order = (ctl & 0x1f) + 1;
                // Orders above 16 are stretched. Example: control bits 19 give order 20, which
                // becomes 16 + 4×3 = 28. Order 1 is rejected.
                if (order > 16) order = 16 + (order - 16) * 3;
                if (_ppm != null) { _ppm.Dispose(); _ppm = null; }
                if (order == 1) return false;
                _ppm = new Ppmd7((uint)(maxmb + 1) << 20, order);
            }
            // The model pulls its input bytes through GetByte, so it shares the same input buffer
            // and overrun check as the bit reader.
            _ppm.StartRar(GetByte);
            return true;
        }

        /// <summary>
        /// A negative symbol ends the PPM block, and callers treat it as the end of the file's
        /// data.
        /// </summary>
        int PpmChar()
        {
            int ch = _ppm.DecodeSymbolRar();
            if (ch < 0) _ppmBlock = false;
            return ch;
        }

        // ---- 토막의 머리·끝 --------------------------------------------------
        bool ReadEndOfBlock()
        {
            // If bit 15 is set, a new table follows within the same file (1 bit consumed).
            // Otherwise 2 bits mean the file ends, and bit 14 tells whether the next file brings
            // new tables. Setting _tablesRead = !newTable makes a solid next file read tables when
            // needed.
            uint bits = GetBits();
            bool newTable, newFile = false;
            if ((bits & 0x8000) != 0) { newTable = true; AddBits(1); }
            else { newFile = true; newTable = (bits & 0x4000) != 0; AddBits(2); }
            _tablesRead = !newTable;
            if (newFile) return false;
            return !newTable || ReadTables();
        }

        bool ReadVMCode()
        {
            // The low 3 bits of the first byte give the record length minus 1. Length 7 means the
            // next byte + 7, and length 8 means the next 16 bits. Example: low bits 6, then a byte
            // of 10, gives 17 code bytes. The bytes are read at bit positions, not aligned.
            uint first = GetBits() >> 8;
            AddBits(8);
            uint len = (first & 7) + 1;
            if (len == 7)
            {
                len = (GetBits() >> 8) + 7;
                AddBits(8);
            }
            else if (len == 8)
            {
                len = GetBits();
                AddBits(16);
            }
            if (len == 0) return false;
            var code = new byte[len];
            for (uint i = 0; i < len; i++)
            {
                Fill();
                CheckOver();
                code[i] = (byte)(GetBits() >> 8);
                AddBits(8);
            }
            return AddVMCode(first, code);
        }

        bool ReadVMCodePpm()
        {
            // Same record layout as ReadVMCode, but every byte is a PPM symbol, and any
            // end-of-block symbol aborts the record.
            int first = PpmChar();
            if (first < 0) return false;
            int len = (first & 7) + 1, c;
            if (len == 7)
            {
                if ((c = PpmChar()) < 0) return false;
                len = c + 7;
            }
            else if (len == 8)
            {
                int hi, lo;
                if ((hi = PpmChar()) < 0 || (lo = PpmChar()) < 0) return false;
                len = hi * 256 + lo;
            }
            if (len == 0) return false;
            var code = new byte[len];
            for (int i = 0; i < len; i++)
            {
                if ((c = PpmChar()) < 0) return false;
                code[i] = (byte)c;
            }
            return AddVMCode((uint)first, code);
        }

        /// <summary>
        /// Flags in `first`: 0x80 means an explicit filter number follows (0 drops all filters,
        /// otherwise number − 1 is used). 0x40 adds 258 to the block start. 0x20 means an explicit
        /// length, remembered per filter. 0x10 means register values follow. A filter number not
        /// seen before must carry its program.
        /// </summary>
        bool AddVMCode(uint first, byte[] code)
        {
            var b = new Bits(code);
            int index;
            if ((first & 0x80) != 0)
            {
                index = (int)b.Data();
                if (index == 0) { _filterTypes.Clear(); _oldFilterLen.Clear(); _stack.Clear(); _lastFilter = 0; }
                else index--;
            }
            else index = _lastFilter;
            // The index may equal the count, which adds a new filter, but may not skip numbers.
            if (index > _filterTypes.Count || index > _oldFilterLen.Count) return false;
            _lastFilter = index;
            bool newFilter = index == _filterTypes.Count;
            var stackFilter = new Filter();
            if (newFilter)
            {
                if (index > MaxFilters) return false;
                _filterTypes.Add(0);
                _oldFilterLen.Add(0);
            }
            stackFilter.Parent = index;
            // Clears out filters that WriteBuf has already run, so the stack holds only pending
            // ones.
            _stack.RemoveAll(x => x == null);
            if (_stack.Count > MaxFilters) return false;
            _stack.Add(stackFilter);
            uint blockStart = b.Data();
            if ((first & 0x40) != 0) blockStart += 258;
            // The block start is relative to the current decode position and wraps within the
            // window.
            stackFilter.BlockStart = (uint)((_unpPtr + blockStart) & WinMask);
            if ((first & 0x20) != 0)
            {
                stackFilter.BlockLength = b.Data();
                _oldFilterLen[index] = stackFilter.BlockLength;
            }
            else
            {
                stackFilter.BlockLength = index < _oldFilterLen.Count ? _oldFilterLen[index] : 0;
            }
            // True when the block starts at or beyond the free space up to _wrPtr. Such a block
            // only lies in the window after decoding wraps past _wrPtr, so WriteBuf skips it on
            // its first pass.
            stackFilter.NextWindow = _wrPtr != _unpPtr
                && ((_wrPtr - _unpPtr) & WinMask) <= blockStart;
            // Run takes the block length from R[4], so a register mask that sets R[4] overrides
            // the stored length.
            stackFilter.R[4] = stackFilter.BlockLength;
            if ((first & 0x10) != 0)
            {
                // A 7-bit mask: bit i set means a value for R[i] follows.
                uint mask = b.Get() >> 9;
                b.Add(7);
                for (int i = 0; i < 7; i++)
                    if ((mask & (1 << i)) != 0) stackFilter.R[i] = b.Data();
            }
            if (newFilter)
            {
                uint codeSize = b.Data();
                // The program must be 1..0xFFFF bytes long and fit in the remaining record.
                if (codeSize >= 0x10000 || codeSize == 0 || b.Addr + codeSize > code.Length)
                    return false;
                var vmCode = new byte[codeSize];
                for (int i = 0; i < codeSize; i++)
                {
                    if (b.Over(3)) return false;
                    vmCode[i] = (byte)(b.Get() >> 8);
                    b.Add(8);
                }
                // The program is only recognised by its bytes, never executed.
                _filterTypes[index] = FilterType(vmCode);
            }
            stackFilter.Type = _filterTypes[index];
            return true;
        }

        /// <summary>
        /// The first byte must equal the XOR of all the others. After that, the length and CRC32
        /// must match one of six fixed pairs; any other program gives FtNone.
        /// </summary>
        static int FilterType(byte[] code)
        {
            byte xor = 0;
            for (int i = 1; i < code.Length; i++) xor ^= code[i];
            if (xor != code[0]) return FtNone;
            uint crc = Crc32.Update(0, code, 0, code.Length);
            int n = code.Length;
            if (n == 53 && crc == 0xad576887) return FtE8;
            if (n == 57 && crc == 0x3cd7e57e) return FtE8E9;
            if (n == 120 && crc == 0x3769893f) return FtItanium;
            if (n == 29 && crc == 0x0e06077d) return FtDelta;
            if (n == 149 && crc == 0x1c2c5dc8) return FtRgb;
            if (n == 216 && crc == 0xbc85e701) return FtAudio;
            return FtNone;
        }

        /// <summary>
        /// WriteBuf has copied the block to _vm at offset 0 before this runs. start and size
        /// describe the output inside _vm. blockStart is the output file position of the block,
        /// because every byte before it has already been emitted.
        /// </summary>
        void Run(Filter f, out int start, out int size)
        {
            uint blockLength = f.R[4];
            uint blockStart = (uint)_written;
            switch (f.Type)
            {
                case FtE8:
                case FtE8E9:
                {
                    // Each 0xE8 byte (and 0xE9 for FtE8E9) is followed by a little-endian 32-bit
                    // operand, which is converted back from absolute to relative. The scan stops 4
                    // bytes before the end so the operand fits.
                    if (blockLength > VmMemSize || blockLength < 4)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    byte cmp = f.Type == FtE8E9 ? (byte)0xe9 : (byte)0xe8;
                    uint curPos = 0;
                    int d = 0;
                    while (curPos < blockLength - 4)
                    {
                        byte b = _vm[d++];
                        curPos++;
                        if (b == 0xe8 || b == cmp)
                        {
                            // offset is the file position just after the opcode. Example: an
                            // opcode at position 100 gives offset 101, so a stored 512 becomes
                            // 411. A negative value whose sum with offset is non-negative gets
                            // 0x1000000 added; other negative values, and values of 0x1000000 or
                            // more, stay as they are.
                            uint offset = curPos + blockStart;
                            uint addr = BitConverter.ToUInt32(_vm, d);
                            if ((addr & 0x80000000) != 0)
                            {
                                if (((addr + offset) & 0x80000000) == 0)
                                    Put4(d, addr + 0x1000000);
                            }
                            else if (((addr - 0x1000000) & 0x80000000) != 0)
                                Put4(d, addr - offset);
                            d += 4;
                            curPos += 4;
                        }
                    }
                    start = 0;
                    size = (int)blockLength;
                    break;
                }
                case FtItanium:
                {
                    if (blockLength > VmMemSize || blockLength < 21)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    // Works on 16-byte groups. The low 5 bits of a group's first byte, minus 0x10,
                    // index this table, and its bits choose which of three 41-bit slots to check.
                    var masks = new byte[] { 4, 4, 6, 6, 0, 0, 7, 7, 4, 4, 0, 0, 4, 4, 0, 0 };
                    uint curPos = 0;
                    uint startPos = blockStart >> 4;
                    int d = 0;
                    while (curPos < blockLength - 21)
                    {
                        int b = (_vm[d] & 0x1f) - 0x10;
                        if (b >= 0)
                        {
                            byte cmd = masks[b];
                            if (cmd != 0)
                            {
                                for (int i = 0; i <= 2; i++)
                                {
                                    if ((cmd & (1 << i)) == 0) continue;
                                    // Slot i starts at bit 5 + 41i. If its 4-bit field at +37
                                    // equals 5, its 20-bit field at +13 has the group number (file
                                    // position / 16) subtracted, modulo 2^20.
                                    int offset = i * 41 + 5;
                                    if (ItGet(d, offset + 37, 4) == 5)
                                    {
                                        uint rel = ItGet(d, offset + 13, 20);
                                        ItSet(d, (rel - startPos) & 0xfffff, offset + 13, 20);
                                    }
                                }
                            }
                        }
                        d += 16;
                        curPos += 16;
                        startPos++;
                    }
                    start = 0;
                    size = (int)blockLength;
                    break;
                }
                case FtDelta:
                {
                    // The input holds each channel's bytes as a run of differences. Output is
                    // interleaved from offset blockLength, each byte being the previous byte of
                    // the channel minus the input byte. Example: with 2 channels and length 4,
                    // input bytes 0 and 1 go to 4 and 6, and bytes 2 and 3 go to 5 and 7.
                    uint numChannels = f.R[0];
                    if (blockLength > VmMemSize / 2 || numChannels > MaxChannels || numChannels == 0)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    uint srcPos = 0;
                    uint border = blockLength * 2;
                    for (uint curChannel = 0; curChannel < numChannels; curChannel++)
                    {
                        byte prevByte = 0;
                        for (uint dstPos = blockLength + curChannel; dstPos < border; dstPos += numChannels)
                        {
                            _vm[dstPos] = prevByte = (byte)(prevByte - _vm[srcPos++]);
                        }
                    }
                    start = (int)blockLength;
                    size = (int)blockLength;
                    break;
                }
                case FtRgb:
                {
                    // R[0] − 3 is the row stride in bytes and R[1] is the starting offset for the
                    // final pass. Bytes are decoded per channel in steps of 3.
                    uint width = f.R[0] - 3, posR = f.R[1];
                    if (blockLength > VmMemSize / 2 || blockLength < 3 || width > blockLength || posR > 2)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    int src = 0;
                    int dst = (int)blockLength;
                    for (uint curChannel = 0; curChannel < 3; curChannel++)
                    {
                        uint prevByte = 0;
                        for (uint i = curChannel; i < blockLength; i += 3)
                        {
                            uint predicted;
                            // From the second row on, the prediction is whichever of left, above
                            // or upper-left is closest to left + above − upper-left. Earlier bytes
                            // use only the left byte.
                            if (i >= width + 3)
                            {
                                int upperPos = dst + (int)i - (int)width;
                                uint predByte = _vm[upperPos];
                                uint upperBytePrev = _vm[upperPos - 3];
                                predicted = prevByte + predByte - upperBytePrev;
                                int pa = Math.Abs((int)(predicted - prevByte));
                                int pb = Math.Abs((int)(predicted - predByte));
                                int pc = Math.Abs((int)(predicted - upperBytePrev));
                                if (pa <= pb && pa <= pc) predicted = prevByte;
                                else if (pb <= pc) predicted = predByte;
                                else predicted = upperBytePrev;
                            }
                            else predicted = prevByte;
                            prevByte = (byte)(predicted - _vm[src++]);
                            _vm[dst + i] = (byte)prevByte;
                        }
                    }
                    // Adds the middle byte of each triple to its two neighbours, starting at R[1].
                    for (uint i = posR, border = blockLength - 2; i < border; i += 3)
                    {
                        byte g = _vm[dst + i + 1];
                        _vm[dst + i] += g;
                        _vm[dst + i + 2] += g;
                    }
                    start = (int)blockLength;
                    size = (int)blockLength;
                    break;
                }
                case FtAudio:
                {
                    // The prediction combines the previous byte with three weighted recent deltas
                    // in 8× fixed point, then shifts right by 3. The weights k1..k3 start at zero
                    // for each channel.
                    uint numChannels = f.R[0];
                    if (blockLength > VmMemSize / 2 || numChannels > 128 || numChannels == 0)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    int src = 0;
                    int dst = (int)blockLength;
                    for (uint curChannel = 0; curChannel < numChannels; curChannel++)
                    {
                        uint prevByte = 0;
                        uint prevDelta = 0;
                        var da = new uint[7];
                        int d1 = 0, d2 = 0;
                        int k1 = 0, k2 = 0, k3 = 0;
                        uint count = 0;
                        for (uint i = curChannel; i < blockLength; i += numChannels, count++)
                        {
                            int dd = d1;
                            d1 = (int)prevDelta - d2;
                            d2 = (int)prevDelta;
                            uint predicted = 8 * prevByte + (uint)(k1 * d2) + (uint)(k2 * d1)
                                             + (uint)(k3 * dd);
                            predicted = (predicted >> 3) & 0xff;
                            uint curByte = _vm[src++];
                            predicted -= curByte;
                            _vm[dst + i] = (byte)predicted;
                            prevDelta = (uint)(sbyte)(predicted - prevByte);
                            prevByte = (byte)predicted;
                            // The residual, sign-extended and scaled by 8, is compared with the
                            // error each ±1 change of a weight would give. The sums are kept in
                            // da.
                            int D = (sbyte)(byte)curByte;
                            D <<= 3;
                            da[0] += (uint)Math.Abs(D);
                            da[1] += (uint)Math.Abs(D - d2);
                            da[2] += (uint)Math.Abs(D + d2);
                            da[3] += (uint)Math.Abs(D - d1);
                            da[4] += (uint)Math.Abs(D + d1);
                            da[5] += (uint)Math.Abs(D - dd);
                            da[6] += (uint)Math.Abs(D + dd);
                            // At samples 0, 32, 64 and so on, the smallest sum picks one weight to
                            // move by 1, keeping weights within −17..16. All sums then reset.
                            if ((count & 0x1f) == 0)
                            {
                                uint minDif = da[0];
                                uint numMinDif = 0;
                                da[0] = 0;
                                for (uint j = 1; j < 7; j++)
                                {
                                    if (da[j] < minDif) { minDif = da[j]; numMinDif = j; }
                                    da[j] = 0;
                                }
                                switch (numMinDif)
                                {
                                    case 1: if (k1 >= -16) k1--; break;
                                    case 2: if (k1 < 16) k1++; break;
                                    case 3: if (k2 >= -16) k2--; break;
                                    case 4: if (k2 < 16) k2++; break;
                                    case 5: if (k3 >= -16) k3--; break;
                                    case 6: if (k3 < 16) k3++; break;
                                }
                            }
                        }
                    }
                    start = (int)blockLength;
                    size = (int)blockLength;
                    break;
                }
                default:
                    throw new UnsupportedArchiveException("이 RAR 의 필터(VM 코드)는 풀지 못합니다.");
            }
        }

        /// <summary>
        /// Writes v little-endian into four bytes of _vm.
        /// </summary>
        void Put4(int d, uint v)
        { _vm[d] = (byte)v; _vm[d + 1] = (byte)(v >> 8); _vm[d + 2] = (byte)(v >> 16); _vm[d + 3] = (byte)(v >> 24); }
        /// <summary>
        /// Reads a field of bitCount bits starting bitPos bits into the group at d, from a
        /// little-endian 32-bit load. The shift plus bitCount must fit in 32, which holds for the
        /// 4- and 20-bit fields used.
        /// </summary>
        uint ItGet(int d, int bitPos, int bitCount)
        {
            int addr = d + bitPos / 8;
            int shift = bitPos & 7;
            uint v = (uint)(_vm[addr] | _vm[addr + 1] << 8 | _vm[addr + 2] << 16 | _vm[addr + 3] << 24);
            v >>= shift;
            return v & (0xffffffff >> (32 - bitCount));
        }
        /// <summary>
        /// Writes a field in place across four bytes. The mask is shifted in with ones so bits
        /// outside the field stay unchanged.
        /// </summary>
        void ItSet(int d, uint v, int bitPos, int bitCount)
        {
            int addr = d + bitPos / 8;
            int shift = bitPos & 7;
            uint mask = 0xffffffff >> (32 - bitCount);
            mask = ~(mask << shift);
            v <<= shift;
            for (int i = 0; i < 4; i++)
            {
                _vm[addr + i] &= (byte)mask;
                _vm[addr + i] |= (byte)v;
                mask = (mask >> 8) | 0xff000000;
                v >>= 8;
            }
        }

        // ---- 내보낸 것의 큐 (전체 크기까지만) -------------------------------
        long _destSize, _written;
        /// <summary>
        /// _q holds emitted bytes not yet returned by Read, starting at _qStart. _written counts
        /// every byte emitted, including those beyond _destSize that were dropped.
        /// </summary>
        int _qStart, _qLen;
        byte[] _q = new byte[0x20000];

        /// <summary>
        /// Queues bytes only up to _destSize and counts the rest without storing it. Example: with
        /// _destSize 10 and _written 8, emitting 5 queues 2 and sets _written to 13. If the tail is
        /// too short, the queue is moved to the front, or grown to double size or the needed size,
        /// whichever is larger.
        /// </summary>
        void Emit(byte[] b, int off, int n)
        {
            if (_written < _destSize)
            {
                int keep = (int)Math.Min(n, _destSize - _written);
                if (_qLen + keep > _q.Length - _qStart)
                {
                    if (_qLen + keep > _q.Length)
                    {
                        var grown = new byte[Math.Max(_q.Length * 2, _qLen + keep)];
                        Buffer.BlockCopy(_q, _qStart, grown, 0, _qLen);
                        _q = grown;
                    }
                    else Buffer.BlockCopy(_q, _qStart, _q, 0, _qLen);
                    _qStart = 0;
                }
                Buffer.BlockCopy(b, off, _q, _qStart + _qLen, keep);
                _qLen += keep;
            }
            _written += n;
        }

        /// <summary>
        /// Equal positions write nothing; end &lt; start means the range wraps past the window end.
        /// </summary>
        void WriteArea(int start, int end)
        {
            if (end < start)
            {
                Emit(_win, start, WinSize - start);
                Emit(_win, 0, end);
            }
            else if (end > start) Emit(_win, start, end - start);
        }

        /// <summary>
        /// Flushes [_wrPtr, _unpPtr) in window order. Bytes before a filter block are emitted as
        /// they are. A block lying entirely in the range is copied to _vm, run, and replaced by its
        /// output.
        /// </summary>
        void WriteBuf()
        {
            _unpPtr &= WinMask;
            int writtenPtr = _wrPtr;
            uint writtenSize = (uint)((_unpPtr - writtenPtr) & WinMask);
            for (int fi = 0; fi < _stack.Count; fi++)
            {
                Filter fl = _stack[fi];
                if (fl == null) continue;
                // Skipped once, because its start lies in data from the next window pass.
                if (fl.NextWindow) { fl.NextWindow = false; continue; }
                uint blockStart = fl.BlockStart, blockLength = fl.BlockLength;
                // A filter whose start is outside the pending range is left for a later flush.
                if (unchecked((long)(blockStart - writtenPtr) & WinMask) >= writtenSize)
                    continue;
                if (writtenPtr != (int)blockStart)
                {
                    WriteArea(writtenPtr, (int)blockStart);
                    writtenPtr = (int)blockStart;
                    writtenSize = (uint)((_unpPtr - writtenPtr) & WinMask);
                }
                if (blockLength <= writtenSize)
                {
                    uint blockEnd = (blockStart + blockLength) & WinMask;
                    if (blockLength > VmMemSize)
                        throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                    // The block is contiguous or ends exactly at the window end; otherwise it is
                    // copied in two pieces.
                    if (blockStart < blockEnd || blockEnd == 0)
                        Buffer.BlockCopy(_win, (int)blockStart, _vm, 0, (int)blockLength);
                    else
                    {
                        int firstPart = WinSize - (int)blockStart;
                        Buffer.BlockCopy(_win, (int)blockStart, _vm, 0, firstPart);
                        Buffer.BlockCopy(_win, 0, _vm, firstPart, (int)blockEnd);
                    }
                    int out_, size;
                    Run(fl, out out_, out size);
                    _stack[fi] = null;
                    // Chains filters: if the next filter covers the same start with a length equal
                    // to this output's size, the output moves to offset 0 and is filtered again.
                    while (fi + 1 < _stack.Count)
                    {
                        Filter n = _stack[fi + 1];
                        if (n == null || n.BlockStart != blockStart || n.BlockLength != size
                            || n.NextWindow) break;
                        Buffer.BlockCopy(_vm, out_, _vm, 0, size);
                        Run(n, out out_, out size);
                        fi++;
                        _stack[fi] = null;
                    }
                    Emit(_vm, out_, size);
                    writtenPtr = (int)blockEnd;
                    writtenSize = (uint)((_unpPtr - writtenPtr) & WinMask);
                }
                else
                {
                    // The block is not fully decoded yet, so flushing stops before it. Clearing
                    // NextWindow lets the next call consider the remaining filters normally.
                    for (int j = fi; j < _stack.Count; j++)
                        if (_stack[j] != null && _stack[j].NextWindow)
                            _stack[j].NextWindow = false;
                    _wrPtr = writtenPtr;
                    return;
                }
            }
            WriteArea(writtenPtr, _unpPtr);
            _wrPtr = _unpPtr;
        }

        // ---- 풀기 -----------------------------------------------------------
        void CopyString(uint length, uint distance)
        {
            // Copies one byte at a time, so a distance shorter than the length repeats a pattern.
            // Example: distance 1 and length 4 repeat the last byte four times. Masking the source
            // handles negative and wrapping positions.
            int src = _unpPtr - (int)distance;
            while (length-- > 0)
            {
                _win[_unpPtr] = _win[src++ & WinMask];
                _unpPtr = (_unpPtr + 1) & WinMask;
            }
        }

        void InsertOldDist(uint d)
        {
            _oldDist[3] = _oldDist[2];
            _oldDist[2] = _oldDist[1];
            _oldDist[1] = _oldDist[0];
            _oldDist[0] = d;
        }

        /// <summary>
        /// Decodes one symbol and returns false when the file's data ends. The window is flushed
        /// first when fewer than 260 bytes of free space remain, or when 1 MiB or more is pending.
        /// Equal pointers mean nothing is pending.
        /// </summary>
        bool Iter()
        {
            _unpPtr &= WinMask;
            Fill();
            CheckOver();
            uint free = (uint)((_wrPtr - _unpPtr) & WinMask);
            if ((free < 260 && _wrPtr != _unpPtr) || ((_unpPtr - _wrPtr) & WinMask) >= 0x100000)
            {
                WriteBuf();
                // Stops once output has passed the declared size.
                if (_written > _destSize) return false;
            }
            if (_ppmBlock)
            {
                int ch = PpmChar();
                if (ch < 0) return false;
                // After the escape byte, the next symbol selects: 0 reads new tables; 2 or end
                // ends the file; 3 reads a VM code; 4 reads a match; 5 reads a run. Any other
                // value, such as 1, stores the escape byte itself as a literal.
                if (ch == _ppmEsc)
                {
                    int esc = PpmChar();
                    if (esc == 0) return ReadTables();
                    if (esc == 2 || esc < 0) return false;
                    if (esc == 3) return ReadVMCodePpm();
                    if (esc == 4)
                    {
                        // Three bytes of distance and one of length. Example: bytes 0, 1, 0, 5
                        // give distance 0x100 + 2 = 258 and length 5 + 32 = 37.
                        uint dist = 0, len = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            int ch2 = PpmChar();
                            if (ch2 < 0) return false;
                            if (i == 3) len = (byte)ch2;
                            else dist = (dist << 8) + (byte)ch2;
                        }
                        CopyString(len + 32, dist + 2);
                        return true;
                    }
                    if (esc == 5)
                    {
                        int len = PpmChar();
                        if (len < 0) return false;
                        CopyString((uint)len + 4, 1);
                        return true;
                    }
                }
                // The pointer may reach WinSize here; the mask at the start of the next Iter wraps
                // it.
                _win[_unpPtr++] = (byte)ch;
                return true;
            }
            uint num = Decode(LD);
            if (num < 256)
            {
                _win[_unpPtr++] = (byte)num;
                return true;
            }
            // Length codes 271..298 give base + 3 plus extra bits, and a distance slot follows
            // from DD.
            if (num >= 271)
            {
                num -= 271;
                uint len = LDecode[num] + 3u;
                byte bits = LBits[num];
                if (bits > 0) { len += GetBits() >> (16 - bits); AddBits(bits); }
                uint distNum = Decode(DD);
                uint dist = DDecode[distNum] + 1;
                bits = DBits[distNum];
                if (bits > 0)
                {
                    // For slots above 9, the high extra bits are read raw and the low 4 bits come
                    // from LDD. Example: slot 10 has base 32 + 1 and 4 bits, all from LDD, giving
                    // 33..48.
                    if (distNum > 9)
                    {
                        if (bits > 4)
                        {
                            // Takes the top bits − 4 raw bits and shifts them above the 4 low
                            // bits.
                            dist += (GetBits() >> (20 - bits)) << 4;
                            AddBits(bits - 4);
                        }
                        if (_lowDistRep > 0)
                        {
                            _lowDistRep--;
                            dist += _prevLowDist;
                        }
                        else
                        {
                            uint lowDist = Decode(LDD);
                            if (lowDist == 16)
                            {
                                // Low code 16 repeats the previous low bits for this match and the
                                // next 15 matches.
                                _lowDistRep = 15;
                                dist += _prevLowDist;
                            }
                            else
                            {
                                dist += lowDist;
                                _prevLowDist = lowDist;
                            }
                        }
                    }
                    else
                    {
                        dist += GetBits() >> (16 - bits);
                        AddBits(bits);
                    }
                }
                // Far matches are longer by one at 0x2000 and by another at 0x40000.
                if (dist >= 0x2000) { len++; if (dist >= 0x40000) len++; }
                InsertOldDist(dist);
                _lastLength = len;
                CopyString(len, dist);
                return true;
            }
            if (num == 256) return ReadEndOfBlock();
            if (num == 257) return ReadVMCode();
            if (num == 258)
            {
                // Code 258 repeats the last match length at the newest distance; before any match
                // it does nothing.
                if (_lastLength != 0) CopyString(_lastLength, _oldDist[0]);
                return true;
            }
            // Codes 259..262 reuse old distance 0..3, move it to the front, and take a length from
            // RD with base + 2.
            if (num < 263)
            {
                int distNum = (int)num - 259;
                uint dist = _oldDist[distNum];
                for (int i = distNum; i > 0; i--) _oldDist[i] = _oldDist[i - 1];
                _oldDist[0] = dist;
                uint lenNum = Decode(RD);
                uint len = LDecode[lenNum] + 2u;
                byte bits = LBits[lenNum];
                if (bits > 0) { len += GetBits() >> (16 - bits); AddBits(bits); }
                _lastLength = len;
                CopyString(len, dist);
                return true;
            }
            // Codes 263..270 are length-2 matches with a short distance from SDDecode/SDBits.
            if (num < 272)
            {
                num -= 263;
                uint dist = SDDecode[num] + 1u;
                byte bits = SDBits[num];
                if (bits > 0) { dist += GetBits() >> (16 - bits); AddBits(bits); }
                InsertOldDist(dist);
                _lastLength = 2;
                CopyString(2, dist);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Decodes at most 65536 symbols per call and stops early once 64 KiB is queued, so each
        /// Read does bounded work. At the end of data it flushes everything and marks the file
        /// done.
        /// </summary>
        void Step()
        {
            for (int i = 0; i < 0x10000 && !_fileDone; i++)
            {
                if (!Iter())
                {
                    WriteBuf();
                    _fileDone = true;
                    break;
                }
                if (_qLen >= 0x10000) break;
            }
        }

        /// <summary>
        /// Set when the current file's data has ended or its first table read failed. Read then
        /// returns only what is queued.
        /// </summary>
        bool _fileDone;

        /// <param name="packed">압축 자료를 담은, 한 파일 분량의 스트림</param>
        public void StartFile(Stream packed, long unpSize, bool solid)
        {
            // A non-solid file starts with empty history. A solid one keeps the window, distances,
            // tables, PPM state and filter types, continuing from the previous file. Pending
            // filters and input state are always reset.
            if (!solid)
            {
                Array.Clear(_oldDist, 0, 4);
                _lastLength = 0;
                _unpPtr = _wrPtr = 0;
                _tablesRead = false;
                Array.Clear(_oldTable, 0, _oldTable.Length);
                _ppmEsc = 2;
                _ppmBlock = false;
                _filterTypes.Clear();
                _oldFilterLen.Clear();
                _lastFilter = 0;
            }
            _stack.Clear();
            _src = packed;
            _inAddr = _inBit = _inLen = 0;
            _srcEnd = false;
            _destSize = unpSize;
            _written = 0;
            _qStart = _qLen = 0;
            _fileDone = false;
            Fill();
            // Tables are read unless a solid file continues with valid ones. A failed read marks
            // the file done, so Read returns 0.
            if (!solid || !_tablesRead)
                if (!ReadTables())
                    _fileDone = true;
        }

        /// <summary>
        /// Decodes until something is queued or the file ends, then copies up to count bytes. A
        /// return of 0 means the file's output is complete.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            while (_qLen == 0 && !_fileDone)
                Step();
            int n = Math.Min(count, _qLen);
            Buffer.BlockCopy(_q, _qStart, buffer, offset, n);
            _qStart += n;
            _qLen -= n;
            return n;
        }

        /// <summary>
        /// Only the PPM model is released here; every other buffer is a managed array.
        /// </summary>
        public void Dispose()
        {
            if (_ppm != null) { _ppm.Dispose(); _ppm = null; }
        }

        /// <summary>
        /// Shared exception for corrupt or truncated packed data.
        /// </summary>
        static InvalidDataException Bad()
        { return new InvalidDataException("RAR 압축 자료가 손상됐습니다."); }
    }
}
