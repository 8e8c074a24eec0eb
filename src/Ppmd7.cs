/*
 * Decodes a PPMd variant H symbol stream by pairing an adaptive context model with one of two
 * range decoders. The model lives in one pinned byte array addressed by int offsets, where offset
 * 0 means null. Contexts and 6-byte states are read through raw pointer helpers, allocations come
 * from 12-byte units on per-size free lists, and a text area grows upward toward the unit area.
 * DecodeSymbol and DecodeSymbolRar narrow the coder for the current context, escape through suffix
 * contexts with already-seen symbols masked, then call the Update methods, which grow the model or
 * restart it when memory runs out. The Stream constructor primes the coder that DecodeSymbol uses,
 * and StartRar must be called before DecodeSymbolRar; both coders share _code and _range.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GaltaLia
{
    /// <summary>
    /// PPMd 변형 H(7) 복호기입니다.
    /// 7z 방식 범위 복호기(DecodeSymbol)와 RAR 방식 범위 복호기(StartRar/DecodeSymbolRar)를 지원합니다.
    /// </summary>
    internal sealed class Ppmd7 : IDisposable
    {
        const int MaxOrder = 64;
        /// <summary>
        /// Every allocation unit is 12 bytes. That holds one context header (NumStats, SummFreq,
        /// Stats, Suffix) or two 6-byte states.
        /// </summary>
        const int UnitSize = 12;
        /// <summary>
        /// When a state's frequency goes above this, Rescale is triggered, which halves the whole
        /// context.
        /// </summary>
        const int MaxFreq = 124;
        /// <summary>
        /// BinScale (16384) is the probability total for binary contexts in _binSumm, and
        /// PeriodBits caps the SEE shift in SeeUpdate.
        /// </summary>
        const int IntBits = 7, PeriodBits = 7, BinScale = 1 << 14;
        /// <summary>
        /// Number of block-size classes. The constructor makes them 1-4 units, then steps of 2, 3
        /// and 4 units, up to 128 units for class 37.
        /// </summary>
        const int NumIndexes = 38;
        /// <summary>
        /// Slots 0..399 are the regular SEE entries (25 rows of 16). Slot 400 is a fixed entry used
        /// only for 256-symbol contexts.
        /// </summary>
        const int DummySee = 400;

        // ---------------- 모델 구조 ----------------
        readonly byte[] M;            // 원본 배열(고정 핸들로 수명 보장)
        /// <summary>
        /// Valid only while _h is allocated; after Dispose frees the handle, no model access may
        /// use P.
        /// </summary>
        readonly unsafe byte* P;      // 고정된 배열에 대한 직접 포인터
        GCHandle _h;
        /// <summary>
        /// Largest offset Ref accepts for a stored link; anything above it throws
        /// InvalidDataException.
        /// </summary>
        readonly int _limit;
        /// <summary>
        /// _align is 4 - (memSize &amp; 3), so it lies in 1..4 and _align + memSize is a multiple
        /// of 4; because _text starts at _align, no record ever sits at offset 0, which keeps 0
        /// free to mean null.
        /// </summary>
        readonly uint _size, _align;

        /// <summary>
        /// _minCtx is the context currently coding, _maxCtx the highest-order context reached, and
        /// _found the state of the last decoded symbol.
        /// </summary>
        int _minCtx, _maxCtx, _found;
        /// <summary>
        /// _orderFall counts how far the current context sits below full order; at 0, successors
        /// are real contexts and no text is appended.
        /// </summary>
        uint _orderFall, _initEsc, _prevSuccess, _maxOrder;
        uint _hiBitsFlag;
        int _runLength, _initRL;
        uint _glueCount;
        /// <summary>
        /// _lo rises and _hi falls through the unused unit gap, _text is the next free byte of the
        /// text area, and _unitsStart is the lower edge of the unit area.
        /// </summary>
        int _lo, _hi, _text, _unitsStart;
        /// <summary>
        /// _i2u maps a size class to its unit count; _u2i, indexed by unit count minus 1, maps back
        /// to the smallest class that fits.
        /// </summary>
        readonly byte[] _i2u = new byte[NumIndexes];
        readonly byte[] _u2i = new byte[128];
        /// <summary>
        /// Head offsets of the free lists, one per size class, with 0 meaning empty. A free block
        /// stores its next link in its first 4 bytes.
        /// </summary>
        readonly uint[] _free = new uint[NumIndexes];
        /// <summary>
        /// _ns2Indx picks the SEE row from the unmasked symbol count, and _ns2BSIndx adds 0, 2, 4
        /// or 6 to the binary index from the suffix's symbol count.
        /// </summary>
        readonly byte[] _ns2Indx = new byte[256];
        readonly byte[] _ns2BSIndx = new byte[256];
        /// <summary>
        /// This table is 8 for symbol values 0x40 and up, otherwise 0, and it feeds both the SEE
        /// index and the binary index.
        /// </summary>
        readonly byte[] _hb2Flag = new byte[256];
        /// <summary>
        /// Per-slot SEE state: a scaled escape sum, the shift that turns it into an estimate, and a
        /// countdown to the next shift increase.
        /// </summary>
        readonly ushort[] _seeSumm = new ushort[DummySee + 1];
        readonly byte[] _seeShift = new byte[DummySee + 1];
        readonly byte[] _seeCount = new byte[DummySee + 1];
        /// <summary>
        /// Binary-context probabilities: 128 rows indexed by state frequency minus 1, each with 64
        /// columns built from context bits.
        /// </summary>
        readonly ushort[] _binSumm = new ushort[128 * 64];
        static readonly ushort[] InitBinEsc =
        {
            0x3CDD, 0x1F3F, 0x59BF, 0x48F3, 0x64A1, 0x5ABC, 0x6632, 0x6051,
        };
        /// <summary>
        /// Indexed by the top 4 bits of a 14-bit binary probability (prob &gt;&gt; 10) to set
        /// _initEsc after a binary escape.
        /// </summary>
        static readonly byte[] ExpEscape = { 25, 14, 9, 7, 5, 5, 4, 4, 4, 3, 3, 3, 2, 2, 2, 2 };
        /// <summary>
        /// Collects the unmasked states of the context being scanned in the escape loop; a context
        /// holds at most 256.
        /// </summary>
        readonly int[] _ps = new int[256];
        /// <summary>
        /// Holds the chain of states that CreateSuccessors links to new contexts; one per order, so
        /// MaxOrder bounds it.
        /// </summary>
        readonly int[] _cps = new int[64];
        /// <summary>
        /// Mask entries are -1 for a symbol still possible and 0 for one already excluded. Freq
        /// &amp; mask then sums only unmasked frequencies, and n -= mask counts them.
        /// </summary>
        static readonly sbyte[] AllMasked = NewMask();
        readonly sbyte[] _mask = new sbyte[256];
        static sbyte[] NewMask() { var m = new sbyte[256]; for (int i = 0; i < 256; i++) m[i] = -1; return m; }

        // rc(범위 복호기) — 7z 디코더 방식
        readonly Stream _in;
        /// <summary>
        /// 64 KiB read buffer for the Stream coder; _ip is the read position and _il the number of
        /// bytes filled.
        /// </summary>
        readonly byte[] _ib = new byte[1 << 16];
        int _ip, _il;
        uint _range, _code;
        /// <summary>
        /// Both coders renormalize once the range drops below 2^24. BotValue (2^15) is the minimum
        /// range the carryless coder allows before clipping.
        /// </summary>
        const uint TopValue = 1u << 24, BotValue = 1u << 15;

        // RAR 방식 범위 복호기
        Func<int> _rarIn;
        /// <summary>
        /// Lower bound of the interval in the carryless coder; the Stream coder does not use it.
        /// </summary>
        uint _low;

        /// <summary>모델 메모리를 할당하고 초기 모델을 만듭니다.</summary>
        public unsafe Ppmd7(uint memSize, int order)
        {
            // Builds the class tables. For example, at i=4 the step is 2, so _u2i[4] and _u2i[5]
            // become 4 and _i2u[4] becomes 6.
            int i, k = 0;
            for (i = 0; i < NumIndexes; i++)
            {
                int step = i >= 12 ? 4 : (i >> 2) + 1;
                do { _u2i[k++] = (byte)i; } while (--step != 0);
                _i2u[i] = (byte)k;
            }
            _ns2BSIndx[0] = 0;
            _ns2BSIndx[1] = 2;
            for (i = 2; i < 11; i++) _ns2BSIndx[i] = 4;
            for (i = 11; i < 256; i++) _ns2BSIndx[i] = 6;
            // Symbol counts 0..2 map to themselves. After that each value m repeats m-2 times: 3
            // once, 4 twice (4, 5), 5 three times (6..8), and so on.
            for (i = 0; i < 3; i++) _ns2Indx[i] = (byte)i;
            int m = i, step2 = 1;
            for (; i < 256; i++)
            {
                _ns2Indx[i] = (byte)m;
                if (--step2 == 0) step2 = ++m - 2;
            }
            for (i = 0x40; i < 256; i++) _hb2Flag[i] = 8;

            // Rounds the base so the model end offset _align + memSize is 4-aligned. For example,
            // memSize 1001 gives _align 3 and an end at 1004.
            _align = 4 - (memSize & 3);
            _size = memSize;
            // The extra 12 bytes past the model hold the GlueFreeBlocks sentinel at _align +
            // _size, and the remaining slack lies beyond it.
            M = new byte[_align + memSize + 12u + 4096u];
            _h = GCHandle.Alloc(M, GCHandleType.Pinned);
            P = (byte*)_h.AddrOfPinnedObject();
            _limit = (int)(_align + memSize);
            _maxOrder = (uint)order;
            // RestartModel fills only SEE slots 0..399, so the fixed DummySee slot is set
            // afterwards. Its shift equals PeriodBits, so SeeUpdate never changes it.
            RestartModel();
            _seeShift[DummySee] = PeriodBits;
            _seeSumm[DummySee] = 0;
            _seeCount[DummySee] = 64;
        }

        /// <summary>7z 디코더 방식: 입력 Stream에서 직접 rc 초기화(선행 0바이트 + 코드 32비트).</summary>
        public Ppmd7(uint memSize, int order, Stream input) : this(memSize, order)
        {
            _in = input;
            // The coder starts with a full 32-bit range. The first input byte must be zero and the
            // next four form _code.
            _range = 0xFFFFFFFFu;
            // No caller gets the instance when this throws, so the pinned model is freed here.
            try
            {
                if (InByte() != 0) throw new InvalidDataException("PPMd 자료가 손상됐습니다.");
                for (int i = 0; i < 4; i++) _code = (_code << 8) | InByte();
                if (_code == 0xFFFFFFFFu) throw new InvalidDataException("PPMd 자료가 손상됐습니다.");
            }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            // The IsAllocated check makes a second Dispose call do nothing.
            if (_h.IsAllocated) _h.Free();
        }

        /// <summary>
        /// Refills the 64 KiB buffer when it is empty and throws InvalidDataException once the
        /// stream returns no bytes, so a truncated stream ends decoding with an exception rather
        /// than a value.
        /// </summary>
        uint InByte()
        {
            if (_ip >= _il)
            {
                _il = _in.Read(_ib, 0, _ib.Length);
                _ip = 0;
                if (_il <= 0)
                {
                    _il = 0;
                    throw new InvalidDataException("PPMd 자료가 중간에 끝났습니다(손상 또는 틀린 암호).");
                }
            }
            return _ib[_ip++];
        }

        // ---------------- 원시 메모리 접근(참조는 Ref()로 범위 검사) ----------------
        unsafe ushort U16(int o) => *(ushort*)(P + o);
        /// <summary>
        /// Unaligned 16- and 32-bit accessors on the pinned array with no bounds check; callers
        /// must keep offsets inside M.
        /// </summary>
        unsafe void U16(int o, int v) => *(ushort*)(P + o) = (ushort)v;
        unsafe uint U32(int o) => *(uint*)(P + o);
        unsafe void U32(int o, uint v) => *(int*)(P + o) = (int)v;
        // 문맥(Context)
        int NumStats(int c) => U16(c);
        /// <summary>
        /// Context layout: +0 NumStats, +2 SummFreq, +4 offset of the states array, +8 offset of
        /// the suffix context (0 at the root).
        /// </summary>
        void NumStats(int c, int v) => U16(c, v);
        int SummFreq(int c) => U16(c + 2);
        void SummFreq(int c, int v) => U16(c + 2, v);
        /// <summary>
        /// Stats and Suffix links read through Ref, so a link beyond _limit throws
        /// InvalidDataException before it is followed.
        /// </summary>
        int Stats(int c) => Ref(U32(c + 4));
        void Stats(int c, int v) => U32(c + 4, (uint)v);
        int Suffix(int c) => Ref(U32(c + 8));
        void Suffix(int c, int v) => U32(c + 8, (uint)v);
        /// <summary>
        /// When NumStats is 1, the lone 6-byte state occupies bytes 2..7, overlaying SummFreq and
        /// Stats.
        /// </summary>
        static int OneState(int c) => c + 2;              // 단일 상태는 SummFreq 자리에 겹쳐 저장

        int Ref(uint v)
        {
            if (v > (uint)_limit) Corrupt();
            return (int)v;
        }
        static void Corrupt() => throw new InvalidDataException("PPMd 모델이 손상됐습니다.");
        // 상태(State)
        unsafe int Sym(int s) => P[s];
        /// <summary>
        /// State layout: +0 symbol, +1 frequency (a byte), +2 a 32-bit successor that is either a
        /// context offset or a position in the text area.
        /// </summary>
        unsafe int Freq(int s) => P[s + 1];
        unsafe void Freq(int s, int v) => P[s + 1] = (byte)v;
        int Succ(int s) => Ref(U32(s + 2));
        void Succ(int s, int v) => U32(s + 2, (uint)v);
        void CopyState(int dst, int src) => Buffer.BlockCopy(M, src, M, dst, 6);
        /// <summary>
        /// Exchanges two 6-byte states through the shared _tmpState scratch buffer, which Rescale
        /// also uses.
        /// </summary>
        void SwapStates(int a, int b)
        {
            Buffer.BlockCopy(M, a, _tmpState, 0, 6);
            Buffer.BlockCopy(M, b, M, a, 6);
            Buffer.BlockCopy(_tmpState, 0, M, b, 6);
        }
        readonly byte[] _tmpState = new byte[6];

        int I2U(int indx) => _i2u[indx];
        /// <summary>
        /// Callers pass unit counts 1..128; the -1 makes the count 1 read index 0.
        /// </summary>
        int U2I(int nu) => _u2i[nu - 1];
        static int U2B(int nu) => nu * UnitSize;

        // ---------------- 메모리 블록 할당 ----------------
        void InsertNode(int node, int indx)
        {
            // Pushes the block onto the list for its class, writing the old head into the block's
            // first 4 bytes.
            U32(node, _free[indx]);
            _free[indx] = (uint)node;
        }
        /// <summary>
        /// Pops the head; callers first check that _free[indx] is non-zero.
        /// </summary>
        int RemoveNode(int indx)
        {
            int node = (int)_free[indx];
            _free[indx] = U32(node);
            return node;
        }
        void SplitBlock(int ptr, int oldIndx, int newIndx)
        {
            // Keeps the first I2U(newIndx) units at ptr and frees the rest. For example, splitting
            // class 37 (128 units) to class 0 leaves 127 units; U2I(127) is class 37 of 128, which
            // is too big, so 124 units go to class 36 and the 3 units after them to class 2.
            int i, nu = I2U(oldIndx) - I2U(newIndx);
            ptr += U2B(I2U(newIndx));
            if (I2U(i = U2I(nu)) != nu)
            {
                int k = I2U(--i);
                InsertNode(ptr + U2B(k), nu - k - 1);
            }
            InsertNode(ptr, i);
        }
        void GlueFreeBlocks()
        {
            // Merges physically adjacent free blocks. Every free-list node gets a 0 at +0 as its
            // free mark and its unit count at +2, and is threaded into a doubly linked list (+4
            // next, +8 previous) headed by a sentinel past the model end.
            int sentinel = (int)(_align + _size);
            int head = sentinel;
            // AllocUnitsRare counts this down on each failed search and glues again only when it
            // reaches 0.
            _glueCount = 255;

            int i, n, nu;
            for (i = 0; i < NumIndexes; i++)
            {
                nu = I2U(i);
                n = (int)_free[i];
                _free[i] = 0;
                while (n != 0)
                {
                    int cur = n;
                    U32(cur + 4, (uint)head);
                    U32(head + 8, (uint)n);
                    head = n;
                    n = (int)U32(cur);
                    U16(cur, 0);
                    U16(cur + 2, nu);
                }
            }
            // The sentinel and the start of the unused gap get a non-zero +0, as live contexts do
            // through NumStats, so merging stops at them.
            U16(sentinel, 1);
            U32(sentinel + 4, (uint)head);
            U32(head + 8, (uint)sentinel);
            if (_lo != _hi) U16(_lo, 1);

            // 연속된 여유 블록을 합쳐 더 큰 블록으로 재구성
            while (head != sentinel)
            {
                int node = head;
                uint stamp = U16(node + 2);
                while (true)
                {
                    int nextN = node + (int)stamp * UnitSize;
                    stamp += U16(nextN + 2);
                    if (U16(nextN) != 0 || stamp >= 65536) break;
                    int nn = (int)U32(nextN + 8), pp = (int)U32(nextN + 4);
                    U32(nn + 4, (uint)pp); U32(pp + 8, (uint)nn);
                    U16(node + 2, (int)stamp);
                }
                head = (int)U32(node + 4);
            }
            // Puts each merged block back on the free lists in 128-unit chunks of class 37,
            // splitting any remainder as SplitBlock does.
            for (head = (int)U32(sentinel + 4); head != sentinel; )
            {
                int node = head;
                head = (int)U32(node + 4);
                int num = U16(node + 2);
                while (num > 128) { InsertNode(node, NumIndexes - 1); num -= 128; node += 128 * UnitSize; }
                int idx;
                if (I2U(idx = U2I(num)) != num) { int k2 = I2U(--idx); InsertNode(node + k2 * UnitSize, num - k2 - 1); }
                InsertNode(node, idx);
            }
        }
        /// <summary>
        /// Fallback allocation: glue the free lists if the countdown has expired, then split the
        /// next larger free block, and finally take units from the bottom of the unit area if the
        /// text gap is larger than the request. It returns 0 when all of these fail, and callers
        /// then restart the model.
        /// </summary>
        int AllocUnitsRare(int indx)
        {
            if (_glueCount == 0)
            {
                GlueFreeBlocks();
                if (_free[indx] != 0) return RemoveNode(indx);
            }
            int i = indx;
            do
            {
                if (++i == NumIndexes)
                {
                    int numBytes = U2B(I2U(indx));
                    _glueCount--;
                    // Moving _unitsStart down shrinks the room left for text, and UpdateModel
                    // restarts the model once _text reaches _unitsStart.
                    if (_unitsStart - _text > numBytes) { _unitsStart -= numBytes; return _unitsStart; }
                    return 0;
                }
            } while (_free[i] == 0);
            int block = RemoveNode(i);
            SplitBlock(block, i, indx);
            return block;
        }
        int AllocUnits(int indx)
        {
            // Tries in order the exact free list, then the gap between _lo and _hi, then
            // AllocUnitsRare.
            if (_free[indx] != 0) return RemoveNode(indx);
            int numBytes = U2B(I2U(indx));
            if (_hi - _lo >= numBytes)
            {
                int retVal = _lo;
                _lo += numBytes;
                return retVal;
            }
            return AllocUnitsRare(indx);
        }
        void Mem12Cpy(int dst, int src, int num)
        {
            Buffer.BlockCopy(M, src, M, dst, num * UnitSize);
        }
        int ShrinkUnits(int oldPtr, int oldNU, int newNU)
        {
            // If both sizes fall in the same class, the block stays as it is. Otherwise the data
            // moves to a free block of the smaller class if one exists, or the block's tail is
            // split off and freed.
            int i0 = U2I(oldNU), i1 = U2I(newNU);
            if (i0 == i1) return oldPtr;
            if (_free[i1] != 0)
            {
                int ptr = RemoveNode(i1);
                Mem12Cpy(ptr, oldPtr, newNU);
                InsertNode(oldPtr, i0);
                return ptr;
            }
            SplitBlock(oldPtr, i0, i1);
            return oldPtr;
        }

        // ---------------- RestartModel ----------------
        unsafe void RestartModel()
        {
            // Discards the whole model. The first 1/8 of memory, rounded to units, becomes text,
            // and the rest becomes units. For example, size 1,200,000 gives 12,500 × 7 × 12 =
            // 1,050,000 bytes of units and 150,000 bytes of text.
            Array.Clear(_free, 0, _free.Length);
            _text = (int)_align;
            _hi = _text + (int)_size;
            _lo = _unitsStart = _hi - (int)(_size / 8 / UnitSize) * 7 * UnitSize;
            _glueCount = 0;

            _orderFall = _maxOrder;
            // Run length starts at -(min(order, 12)) - 1, for example -7 for order 6. While it
            // stays negative, (_runLength >> 26) & 0x20 adds 0x20 to the binary index.
            _runLength = _initRL = -(int)(_maxOrder < 12 ? _maxOrder : 12) - 1;
            _prevSuccess = 0;
            // The root context takes the top unit of the unit area, below the old _hi.
            _hi -= UnitSize; // MinContext를 HiUnit 직하의 미할당 영역으로
            _minCtx = _maxCtx = _hi;
            Suffix(_minCtx, 0);
            // The root lists all 256 symbols with frequency 1 and SummFreq 257, in a 128-unit
            // array (1536 bytes = 256 states × 6).
            NumStats(_minCtx, 256);
            SummFreq(_minCtx, 257);
            _found = _lo; _lo += U2B(128);
            Stats(_minCtx, _found);
            int i, j;
            for (i = 0; i < 256; i++)
            {
                j = _found + i * 6;
                P[j] = (byte)i; P[j + 1] = 1; Succ(j, 0);
            }
            int m;
            ushort v;
            for (i = 0; i < 128; i++)
            {
                for (j = 0; j < 8; j++)
                {
                    // Each row i gets eight values BinScale - InitBinEsc[j]/(i+2), repeated across
                    // the row's eight groups of eight columns, so the value depends only on the
                    // low 3 bits of the column.
                    v = (ushort)(BinScale - InitBinEsc[j] / (i + 2));
                    for (m = 0; m < 64; m += 8) _binSumm[i * 64 + j + m] = v;
                }
            }
            int seeIdx;
            for (i = 0; i < 25; i++)
            {
                for (j = 0; j < 16; j++)
                {
                    seeIdx = i * 16 + j;
                    _seeShift[seeIdx] = (byte)(PeriodBits - 4);
                    // Every SEE slot starts with shift 3 and a countdown of 4. Row i starts at
                    // (5i+10) << 3, so row 0 first estimates 80 >> 3 = 10.
                    _seeSumm[seeIdx] = (ushort)((5 * i + 10) << _seeShift[seeIdx]);
                    _seeCount[seeIdx] = 4;
                }
            }
        }

        // ---------------- UpdateModel / CreateSuccessors ----------------
        unsafe int CreateSuccessors(bool skip)
        {
            // Walks the suffix chain from _minCtx, collecting states whose successor still equals
            // the text position upState. It stops at the first state that points elsewhere and
            // uses that context as the base for new one-state contexts. With skip, _found is left
            // out of the chain.
            int c = _minCtx, upState = Succ(_found);
            int numPs = 0;
            if (!skip) _cps[numPs++] = _found;
            int fsym = Sym(_found);
            while (Suffix(c) != 0)
            {
                c = Suffix(c);
                int ps;
                if (NumStats(c) != 1)
                {
                    for (ps = Stats(c); Sym(ps) != fsym; ps += 6) { }
                }
                else ps = OneState(c);
                int succ = Succ(ps);
                if (succ != upState)
                {
                    c = succ;
                    if (numPs == 0) return c;
                    break;
                }
                _cps[numPs++] = ps;
            }
            // The new contexts predict the text byte at upState, and their state's successor is
            // the next text position.
            byte upSym = P[upState];
            int up = upState + 1;
            int ocf;
            if (NumStats(c) == 1) { ocf = Freq(OneState(c)); }
            else
            {
                int ps;
                for (ps = Stats(c); Sym(ps) != upSym; ps += 6) { }
                // Initial frequency of the new states, derived from upSym's share in the base
                // context. For example, cf=3, sf=10 gives 6≤10 and 15>10, so ocf=2; cf=10, sf=4
                // gives (20+12-1)/8 = 3, so ocf=4.
                uint cf = (uint)(Freq(ps) - 1), sf = (uint)(SummFreq(c) - NumStats(c)) - cf;
                ocf = 1 + (2 * cf <= sf ? (5 * cf > sf ? 1 : 0) : (int)((2 * cf + 3 * sf - 1) / (2 * sf)));
            }
            int res;
            do
            {
                // Takes one unit from the top of the gap first, then from the class-0 free list,
                // then through AllocUnitsRare. A 0 return makes the caller restart the model.
                if (_hi != _lo) { res = _hi -= UnitSize; }
                else if (_free[0] != 0) { res = RemoveNode(0); }
                else
                {
                    res = AllocUnitsRare(0);
                    if (res == 0) return 0;
                }
                NumStats(res, 1);
                int st = OneState(res);
                P[st] = upSym; P[st + 1] = (byte)ocf;
                Succ(st, up);
                Suffix(res, c);
                // Links collected states from the innermost outward, so each new context gets the
                // previous one as its suffix and the returned c is the highest order.
                Succ(_cps[--numPs], res);
                c = res;
            } while (numPs != 0);
            return c;
        }
        unsafe void UpdateModel()
        {
            // Applies a decoded symbol to the model. It bumps the symbol in the suffix context,
            // then either builds successor contexts or appends the byte to the text, and adds the
            // symbol to every context from _maxCtx down to, but not including, _minCtx.
            int successor = Succ(_found);
            int s, sym;
            uint sf;
            int maxCtx = 0;
            sym = Sym(_found);
            int fSym = Freq(_found);
            // In the suffix context the symbol gains 1 (capped at 32) if it is the single state,
            // or else moves up one place if it now ties or beats its predecessor and gains 2 while
            // below MaxFreq - 9.
            if (fSym < 31 && Suffix(_minCtx) != 0)
            {
                int c1 = Suffix(_minCtx);
                if (NumStats(c1) == 1)
                {
                    s = OneState(c1);
                    if (Freq(s) < 32) Freq(s, Freq(s) + 1);
                }
                else
                {
                    int ps = Stats(c1);
                    if (Sym(ps) != sym)
                    {
                        do { ps += 6; } while (Sym(ps) != sym);
                        if (Freq(ps) >= Freq(ps - 6))
                        {
                            SwapStates(ps, ps - 6);
                            ps -= 6;
                        }
                    }
                    if (Freq(ps) < MaxFreq - 9)
                    {
                        Freq(ps, Freq(ps) + 2);
                        SummFreq(c1, SummFreq(c1) + 2);
                    }
                }
            }
            // At full order, successor contexts are built directly and nothing goes into the text
            // area.
            if (_orderFall == 0)
            {
                _minCtx = _maxCtx = CreateSuccessors(true);
                if (_minCtx == 0) { RestartModel(); return; }
                Succ(_found, _minCtx);
                return;
            }
            // Records the symbol in the text area; state successors can point there until real
            // contexts replace them.
            P[_text++] = (byte)sym;
            maxCtx = _text;
            if (_text >= _unitsStart) { RestartModel(); return; }
            if (successor != 0)
            {
                // A successor at or below the text position is a text pointer, not a context, so
                // real contexts are built for it first. When _orderFall reaches 0, new states
                // point at that context instead of the text.
                if (successor <= maxCtx && (successor = CreateSuccessors(false)) == 0) { RestartModel(); return; }
                if (--_orderFall == 0) { maxCtx = successor; if (_maxCtx != _minCtx) _text--; }
            }
            else
            {
                // With no successor, _found points into the text and the current context stays
                // current.
                Succ(_found, maxCtx);
                successor = _minCtx;
            }
            int ns = NumStats(_minCtx);
            // Frequency mass of _minCtx excluding the found state, with the per-symbol minimum of
            // 1 removed; it scales the new states' frequencies below.
            int cf = SummFreq(_minCtx) - ns - (Freq(_found) - 1);

            for (int c = _maxCtx; c != _minCtx; c = Suffix(c))
            {
                int n1; int mc = NumStats(c);
                if (mc != 1)
                {
                    if ((mc & 1) == 0)
                    {
                        // An array of mc states fills mc/2 units, and one more state may need a
                        // bigger class. For mc=8, classes 3 and 4 differ, so the array moves to 6
                        // units; for mc=10, both 5 and 6 units fall in class 4, so it stays.
                        n1 = mc >> 1;
                        int i1 = U2I(n1), i2 = U2I(n1 + 1);
                        if (i1 != i2)
                        {
                            int ptr = AllocUnits(i1 + 1);
                            if (ptr == 0) { RestartModel(); return; }
                            int nn = Stats(c);
                            Mem12Cpy(ptr, nn, n1);
                            InsertNode(nn, i1);
                            Stats(c, ptr);
                        }
                    }
                    sf = (uint)SummFreq(c);
                    // SummFreq gains 1 if the context has fewer than half of _minCtx's symbols,
                    // and 2 more if it has at most a quarter of them and SummFreq ≤ 8·mc.
                    SummFreq(c, (int)sf + (2 * mc < ns ? 1 : 0) +
                                2 * ((4 * mc <= ns ? 1 : 0) & (sf <= 8 * mc ? 1 : 0)));
                }
                else
                {
                    // A one-state context moves its state into a fresh unit (room for two states).
                    // Frequency doubles while below 30 and is otherwise set to 120.
                    int s1 = AllocUnits(0);
                    if (s1 == 0) { RestartModel(); return; }
                    CopyState(s1, OneState(c));
                    Stats(c, s1);
                    if (Freq(s1) < MaxFreq / 4 - 1) Freq(s1, Freq(s1) << 1);
                    else Freq(s1, MaxFreq - 4);
                    SummFreq(c, Freq(s1) + (int)_initEsc + (ns > 3 ? 1 : 0));
                }
                // New state frequency 1..7 from the found symbol's weight against the total mass.
                // For example, Freq=10, SummFreq=20, cf=30 gives sf=520 and sum=50. Since 520 ≥
                // 300, 4 + (520≥450) = 5, and SummFreq grows by 5.
                sf = (uint)(2 * Freq(_found) * (SummFreq(c) + 6));
                uint sum = (uint)cf + (uint)SummFreq(c);
                if (sf < 6 * sum)
                {
                    sf = (uint)(1 + (sf > sum ? 1 : 0) + (sf >= 4 * sum ? 1 : 0));
                    SummFreq(c, SummFreq(c) + 3);
                }
                else
                {
                    sf = (uint)(4 + (sf >= 9 * sum ? 1 : 0) + (sf >= 12 * sum ? 1 : 0) + (sf >= 15 * sum ? 1 : 0));
                    SummFreq(c, SummFreq(c) + (int)sf);
                }
                // Appends the state after the existing mc states, pointing it at maxCtx, which is
                // either a text position or the new successor context.
                s = Stats(c) + mc * 6;
                Succ(s, maxCtx);
                P[s + 0] = (byte)sym;
                P[s + 1] = (byte)sf;
                NumStats(c, mc + 1);
            }
            _maxCtx = _minCtx = successor;
        }

        // ---------------- Rescale / 콘텍스트 전이 ----------------
        unsafe void Rescale()
        {
            // Moves the found state to the front, adds 4, then halves every frequency (rounding up
            // when _orderFall != 0). It re-sorts by insertion, drops trailing zero-frequency
            // states, and shrinks or collapses the array.
            int stats = Stats(_minCtx), p = _found;
            if (p != stats)
            {
                Buffer.BlockCopy(M, p, _tmpState, 0, 6);
                do { CopyState(p, p - 6); } while ((p -= 6) != stats);
                Buffer.BlockCopy(_tmpState, 0, M, p, 6);
            }
            // Starts as SummFreq minus the first state's old frequency. Subtracting each other
            // state's old frequency leaves only the escape share.
            int esc = SummFreq(_minCtx) - Freq(p);
            Freq(p, Freq(p) + 4);
            int adder = (_orderFall != 0) ? 1 : 0;
            Freq(p, (Freq(p) + adder) >> 1);
            int sf = Freq(p);
            int i = NumStats(_minCtx) - 1;
            do
            {
                esc -= Freq(p += 6);
                Freq(p, (Freq(p) + adder) >> 1);
                sf += Freq(p);
                if (Freq(p) > Freq(p - 6))
                {
                    int p1 = p;
                    Buffer.BlockCopy(M, p1, _tmpState, 0, 6);
                    uint foundFreq = _tmpState[1];
                    // Insertion step: shifts earlier states down until one at least as frequent as
                    // the moved state is reached.
                    do { CopyState(p1, p1 - 6); } while ((p1 -= 6) != stats && foundFreq > (uint)Freq(p1 - 6));
                    Buffer.BlockCopy(_tmpState, 0, M, p1, 6);
                }
            } while (--i != 0);
            // Descending order puts zero-frequency states at the tail; i counts them so they can
            // be removed.
            if (Freq(p) == 0)
            {
                int numStats = NumStats(_minCtx);
                do { i++; } while (Freq(p -= 6) == 0);
                esc += i;
                NumStats(_minCtx, numStats - i);
                // When one state remains, its frequency is halved (rounding up) once per halving
                // of esc until esc ≤ 1. The array is freed and the state moves into the context
                // header.
                if (NumStats(_minCtx) == 1)
                {
                    Buffer.BlockCopy(M, stats, _tmpState, 0, 6);
                    do
                    {
                        _tmpState[1] = (byte)(_tmpState[1] - (_tmpState[1] >> 1));
                        esc >>= 1;
                    } while (esc > 1);
                    InsertNode(stats, U2I((numStats + 1) >> 1));
                    _found = OneState(_minCtx);
                    Buffer.BlockCopy(_tmpState, 0, M, _found, 6);
                    return;
                }
                int n0 = (numStats + 1) >> 1, n1 = (NumStats(_minCtx) + 1) >> 1;
                if (n0 != n1) Stats(_minCtx, ShrinkUnits(stats, n0, n1));
            }
            // New total keeps half the escape share, rounded up. For example, sf=50, esc=7 gives
            // 50 + 7 - 3 = 54.
            SummFreq(_minCtx, sf + esc - (esc >> 1));
            _found = Stats(_minCtx);
        }

        // ---------------- 탈출 FREQ 계산과 SEE 갱신 ----------------
        unsafe int MakeEscFreq(int numMasked, out uint escFreq)
        {
            // Returns the SEE slot and an escape frequency for a context with numMasked symbols
            // excluded. The slot's sum is reduced by the estimate here and refilled with freqSum
            // by the caller on escape, so it tracks a running average.
            int nonMasked = NumStats(_minCtx) - numMasked;
            if (NumStats(_minCtx) != 256)
            {
                int suffix = Suffix(_minCtx);
                int i = _ns2Indx[nonMasked - 1];
                int hiBits = (int)_hiBitsFlag;
                int summ = SummFreq(_minCtx);
                int num = NumStats(_minCtx);
                int gt = numMasked > nonMasked ? 1 : 0;
                // Row from the unmasked count, plus bits: 1 if unmasked < suffix count - this
                // count, 2 if SummFreq < 11·count, 4 if more symbols are masked than unmasked,
                // plus 8 from the previous symbol's flag.
                int seeIdx = i * 16
                             + (nonMasked < NumStats(suffix) - num ? 1 : 0)
                             + (summ < 11 * num ? 1 : 0) * 2
                             + gt * 4
                             + hiBits;
                ushort ssum = _seeSumm[seeIdx];
                uint r = (uint)(ssum >> _seeShift[seeIdx]);
                _seeSumm[seeIdx] = (ushort)(ssum - r);
                // The estimate is at least 1, so the escape interval is never empty.
                escFreq = r + (r == 0 ? 1u : 0u);
                return seeIdx;
            }
            else
            {
                // Contexts holding all 256 symbols use escape frequency 1 and the fixed DummySee
                // slot.
                escFreq = 1;
                return DummySee;
            }
        }
        /// <summary>
        /// Called after a symbol is found below an escape. Below PeriodBits the countdown runs; at
        /// 0 the sum doubles, the shift grows by 1, and the countdown restarts at 3 &lt;&lt; old
        /// shift. For example, at shift 3 the sum doubles and the countdown becomes 24 with shift
        /// 4, so the estimate is unchanged.
        /// </summary>
        void SeeUpdate(int see)
        {
            if (_seeShift[see] < PeriodBits)
                if (--_seeCount[see] == 0)
                {
                    _seeSumm[see] <<= 1;
                    _seeCount[see] = (byte)(3 << _seeShift[see]++);
                }
        }

        // ---------------- NextContext / Update1(_0) / Update2 ----------------
        void NextContext()
        {
            // At full order, a successor above _text is already a context and becomes current
            // without updating the model; otherwise UpdateModel runs.
            int c = Succ(_found);
            if (_orderFall == 0 && c > _text) { _minCtx = _maxCtx = c; return; }
            UpdateModel();
        }
        unsafe void Update1()
        {
            // For a hit on a non-first state: +4 to the state and its total, one swap forward if
            // it now beats its predecessor, and Rescale if that state exceeds MaxFreq.
            int s = _found;
            Freq(s, Freq(s) + 4);
            SummFreq(_minCtx, SummFreq(_minCtx) + 4);
            if (Freq(s) > Freq(s - 6))
            {
                SwapStates(s, s - 6);
                if (Freq(_found = s - 6) > MaxFreq) Rescale();
            }
            NextContext();
        }
        unsafe void Update1_0()
        {
            // First-state hit: _prevSuccess is 1 when the state held more than half the total, and
            // it is added to the run length.
            _prevSuccess = (uint)(2 * Freq(_found) > SummFreq(_minCtx) ? 1 : 0);
            _runLength += (int)_prevSuccess;
            SummFreq(_minCtx, SummFreq(_minCtx) + 4);
            Freq(_found, Freq(_found) + 4);
            if (Freq(_found) > MaxFreq) Rescale();
            NextContext();
        }
        void UpdateBin()
        {
            // Binary-context hit adds 1 to the single state's frequency until it reaches 128,
            // keeping the _binSumm row index in range.
            Freq(_found, Freq(_found) + (Freq(_found) < 128 ? 1 : 0));
            _prevSuccess = 1;
            _runLength++;
            NextContext();
        }
        void Update2()
        {
            // Hit found after escaping: the run length resets and UpdateModel always runs, since
            // the found state is in a lower-order context.
            int s = _found;
            Freq(s, Freq(s) + 4);
            SummFreq(_minCtx, SummFreq(_minCtx) + 4);
            if (Freq(s) > MaxFreq) Rescale();
            _runLength = _initRL;
            UpdateModel();
        }

        // ---------------- 범위 복호기 ----------------
        uint GetThreshold(uint total) => _code / (_range /= total);
        /// <summary>
        /// Shifts in up to two bytes while the range is below 2^24.
        /// </summary>
        void Normalize()
        {
            if (_range < TopValue)
            {
                _code = (_code << 8) | InByte();
                _range <<= 8;
                if (_range < TopValue)
                {
                    _code = (_code << 8) | InByte();
                    _range <<= 8;
                }
            }
        }
        void Decode(uint start, uint size)
        {
            // Removes the symbol's start from the code and shrinks the range to its size.
            _code -= start * _range;
            _range *= size;
            Normalize();
        }
        uint DecodeBit(uint size0, uint total)
        {
            // Splits the range at size0/total. For example, with total 16384 and size0=prob, bit 0
            // keeps the lower prob/16384 of the range.
            uint newBound = _range / total * size0;
            uint bit;
            if (_code < newBound) { bit = 0; _range = newBound; }
            else { bit = 1; _code -= newBound; _range -= newBound; }
            Normalize();
            return bit;
        }

        // ---------------- RAR 방식 범위 복호기 ----------------
        /// <summary>RAR 방식: 바이트 공급 함수로 rc를 초기화합니다(코드 32비트).</summary>
        public void StartRar(Func<int> getByte)
        {
            // Carryless coder setup: _low 0, a full range and four bytes of code. Bytes come from
            // the callback and only their low 8 bits are used.
            _rarIn = getByte;
            _low = 0;
            _code = 0;
            _range = 0xFFFFFFFFu;
            for (int i = 0; i < 4; i++) _code = (_code << 8) | RarByte();
        }
        uint RarByte() => (uint)(_rarIn() & 0xFF);
        void RarNormalize()
        {
            while (true)
            {
                // While the top bytes of _low and _low + _range differ, the loop returns if the
                // range is at least 2^15; otherwise it clips the range to the distance to the next
                // 2^15 boundary of _low. Each pass shifts one byte in.
                if ((_low ^ (_low + _range)) >= TopValue)
                {
                    if (_range >= BotValue) return;
                    _range = (0u - _low) & (BotValue - 1);
                }
                _code = (_code << 8) | RarByte();
                _range <<= 8;
                _low <<= 8;
            }
        }
        uint RarCount(uint scale)
        {
            // Divides the range by scale in place and returns the code's offset from _low in those
            // units; RarDecode must follow.
            _range /= scale;
            return (_code - _low) / _range;
        }
        void RarDecode(uint lo, uint hi)
        {
            _low += _range * lo;
            _range *= hi - lo;
            RarNormalize();
        }

        // ---------------- 기호 복호 ----------------
        /// <summary>RAR 방식으로 기호 하나를 복호합니다. 끝이나 오류면 -1을 돌려줍니다.</summary>
        public int DecodeSymbolRar()
        {
            // Multi-state context: first state checked alone, then a cumulative scan. A count ≥
            // SummFreq lies outside every interval and ends decoding with -1.
            if (NumStats(_minCtx) != 1)
            {
                int s = Stats(_minCtx);
                uint summ = (uint)SummFreq(_minCtx);
                uint count = RarCount(summ);
                if (count >= summ) return -1;
                uint hi = (uint)Freq(s);
                if (count < hi)
                {
                    RarDecode(0, hi);
                    _found = s;
                    int sym = Sym(s);
                    Update1_0();
                    return sym;
                }
                _prevSuccess = 0;
                int i = NumStats(_minCtx) - 1;
                do
                {
                    s += 6;
                    hi += (uint)Freq(s);
                    if (hi > count)
                    {
                        RarDecode(hi - (uint)Freq(s), hi);
                        _found = s;
                        int sym = Sym(s);
                        Update1();
                        return sym;
                    }
                } while (--i != 0);
                // Escape: the flag still comes from the previous symbol because _found is
                // unchanged. All symbols of this context are masked, walking back from the last
                // state.
                _hiBitsFlag = _hb2Flag[Sym(_found)];
                RarDecode(hi, summ);
                Buffer.BlockCopy(AllMasked, 0, _mask, 0, 256);
                _mask[Sym(s)] = 0;
                i = NumStats(_minCtx) - 1;
                do { s -= 6; _mask[Sym(s)] = 0; } while (--i != 0);
            }
            else
            {
                int s = OneState(_minCtx);
                _hiBitsFlag = _hb2Flag[Sym(_found)];
                // Binary index: row is frequency - 1. The column adds _prevSuccess (0/1), 0..6
                // from the suffix's symbol count, 8 for the previous symbol's flag, 16 for this
                // symbol's flag and 0x20 while _runLength is negative, at most 63.
                int idx = (Freq(s) - 1) * 64 + (int)_prevSuccess + _ns2BSIndx[NumStats(Suffix(_minCtx)) - 1]
                          + (int)_hiBitsFlag + 2 * _hb2Flag[Sym(s)] + ((_runLength >> 26) & 0x20);
                uint prob = _binSumm[idx];
                // Scales the range to 14 bits so the code offset can be compared directly with
                // prob out of BinScale.
                _range >>= 14;
                if ((_code - _low) / _range < prob)
                {
                    RarDecode(0, prob);
                    // A hit moves prob toward BinScale. For example, 8192 + 128 - (8224 >> 7) =
                    // 8256.
                    _binSumm[idx] = (ushort)(prob + 128 - ((prob + 32) >> 7));
                    _found = s;
                    int sym = Sym(s);
                    UpdateBin();
                    return sym;
                }
                RarDecode(prob, BinScale);
                // A miss moves prob down. For example, 8192 - 64 = 8128. The new prob >> 10 then
                // selects _initEsc.
                prob = (ushort)(prob - ((prob + 32) >> 7));
                _binSumm[idx] = (ushort)prob;
                _initEsc = ExpEscape[prob >> 10];
                Buffer.BlockCopy(AllMasked, 0, _mask, 0, 256);
                _mask[Sym(s)] = 0;
                _prevSuccess = 0;
            }
            while (true)
            {
                // Climbs to the first suffix with more symbols than are masked, counting each step
                // in _orderFall. Passing the root returns -1.
                int numMasked = NumStats(_minCtx);
                do
                {
                    _orderFall++;
                    if (Suffix(_minCtx) == 0) return -1;
                    _minCtx = Suffix(_minCtx);
                } while (NumStats(_minCtx) == numMasked);
                uint hi = 0;
                int s = Stats(_minCtx);
                int n = 0;
                int numLeft = NumStats(_minCtx) - numMasked;
                do
                {
                    // k is -1 for unmasked symbols, so their frequency counts and n advances. A
                    // masked state adds nothing, and its slot in _ps is overwritten next.
                    int k = _mask[Sym(s)];
                    hi += (uint)(Freq(s) & k);
                    _ps[n] = s;
                    s += 6;
                    n -= k;
                } while (n != numLeft);
                uint freqSum;
                int see = MakeEscFreq(numMasked, out freqSum);
                freqSum += hi;
                uint count = RarCount(freqSum);
                if (count >= freqSum) return -1;
                if (count < hi)
                {
                    int pi = 0;
                    hi = 0;
                    while ((hi += (uint)Freq(_ps[pi])) <= count) pi++;
                    s = _ps[pi];
                    RarDecode(hi - (uint)Freq(s), hi);
                    SeeUpdate(see);
                    _found = s;
                    int sym = Sym(s);
                    Update2();
                    return sym;
                }
                RarDecode(hi, freqSum);
                // Escape again: the SEE sum absorbs the full total, and every state just scanned
                // becomes masked before the next suffix.
                _seeSumm[see] = (ushort)(_seeSumm[see] + freqSum);
                do { _mask[Sym(_ps[--n])] = 0; } while (n != 0);
            }
        }

        /// <summary>7z 방식으로 기호 하나를 복호합니다. 끝 표시면 -1, 자료 오류면 -2를 돌려줍니다.</summary>
        public int DecodeSymbol()
        {
            // Same flow as DecodeSymbolRar on the Stream coder. A count outside every interval
            // returns -2; an escape past the root returns -1.
            if (NumStats(_minCtx) != 1)
            {
                int s = Stats(_minCtx);
                uint count = GetThreshold((uint)SummFreq(_minCtx));
                uint hi = (uint)Freq(s);
                if (count < hi)
                {
                    Decode(0, (uint)Freq(s));
                    _found = s;
                    int sym = Sym(s);
                    Update1_0();
                    return sym;
                }
                _prevSuccess = 0;
                int i = NumStats(_minCtx) - 1;
                do
                {
                    s += 6;
                    hi += (uint)Freq(s);
                    if (hi > count)
                    {
                        Decode(hi - (uint)Freq(s), (uint)Freq(s));
                        _found = s;
                        int sym = Sym(s);
                        Update1();
                        return sym;
                    }
                } while (--i != 0);
                // The range check comes after the scan here; a count that fits no state and is at
                // least SummFreq gives -2.
                if (count >= (uint)SummFreq(_minCtx)) return -2;
                _hiBitsFlag = _hb2Flag[Sym(_found)];
                Decode(hi, (uint)SummFreq(_minCtx) - hi);
                Buffer.BlockCopy(AllMasked, 0, _mask, 0, 256);
                _mask[Sym(s)] = 0;
                i = NumStats(_minCtx) - 1;
                do { s -= 6; _mask[Sym(s)] = 0; } while (--i != 0);
            }
            else
            {
                int s = OneState(_minCtx);
                _hiBitsFlag = _hb2Flag[Sym(_found)];
                int idx = (Freq(s) - 1) * 64 + (int)_prevSuccess + _ns2BSIndx[NumStats(Suffix(_minCtx)) - 1]
                          + (int)_hiBitsFlag + 2 * _hb2Flag[Sym(s)] + ((_runLength >> 26) & 0x20);
                uint prob = _binSumm[idx];
                // DecodeBit with prob out of BinScale: 0 means the context's single symbol, and 1
                // means escape.
                if (DecodeBit(prob, BinScale) == 0)
                {
                    _binSumm[idx] = (ushort)(prob + 128 - ((prob + 32) >> 7));
                    _found = s;
                    int sym = Sym(s);
                    UpdateBin();
                    return sym;
                }
                prob = (ushort)(prob - ((prob + 32) >> 7));
                _binSumm[idx] = (ushort)prob;
                _initEsc = ExpEscape[prob >> 10];
                Buffer.BlockCopy(AllMasked, 0, _mask, 0, 256);
                _mask[Sym(s)] = 0;
                _prevSuccess = 0;
            }
            while (true)
            {
                int numMasked = NumStats(_minCtx);
                do
                {
                    _orderFall++;
                    if (Suffix(_minCtx) == 0) return -1;
                    _minCtx = Suffix(_minCtx);
                } while (NumStats(_minCtx) == numMasked);
                uint hi = 0;
                int s = Stats(_minCtx);
                int n = 0;
                int numLeft = NumStats(_minCtx) - numMasked;
                do
                {
                    int k = _mask[Sym(s)];
                    hi += (uint)(Freq(s) & k);
                    _ps[n] = s;
                    s += 6;
                    n -= k;
                } while (n != numLeft);
                uint freqSum;
                int see = MakeEscFreq(numMasked, out freqSum);
                freqSum += hi;
                uint count = GetThreshold(freqSum);
                if (count < hi)
                {
                    int pi = 0;
                    hi = 0;
                    while ((hi += (uint)Freq(_ps[pi])) <= count) pi++;
                    s = _ps[pi];
                    Decode(hi - (uint)Freq(s), (uint)Freq(s));
                    SeeUpdate(see);
                    _found = s;
                    int sym = Sym(s);
                    Update2();
                    return sym;
                }
                // Count beyond the escape interval gives -2; otherwise the escape is decoded and
                // the loop moves to the next suffix.
                if (count >= freqSum) return -2;
                Decode(hi, freqSum - hi);
                _seeSumm[see] = (ushort)(_seeSumm[see] + freqSum);
                do { _mask[Sym(_ps[--n])] = 0; } while (n != 0);
            }
        }
    }
}
