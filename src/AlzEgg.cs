/*
 * Reads ALZ and EGG archives into an AeArchive listing, then opens entry data as checked, decoded
 * streams. Open reads the four-byte signature and joins split volumes through OpenData. ReadAlz or
 * ReadEgg then walks the headers once and records each block's absolute offset and sizes without
 * reading packed data. Later, OpenEntry or OpenSolid wraps those blocks in a BlockChain, which
 * opens each block (through Decrypt for entries, a bare SubStream for solid data), decompresses it
 * with Decode, and checks its length and CRC when it ends. Offsets refer to the joined stream, so
 * the stream later handed to OpenEntry or OpenSolid has to be opened the same way as in Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GaltaLia
{
    /// <summary>ALZ / EGG 압축 읽기.</summary>
    public static class AlzEgg
    {
        /// <summary>
        /// Each signature is compared against four bytes read as a little-endian UInt32, so the
        /// byte order in the file matters for every match below.
        /// </summary>
        const uint SigEgg   = 0x41474745;
        const uint SigFile  = 0x0A8590E3;
        const uint SigName  = 0x0A8591AC;
        const uint SigComment = 0x04C63672;
        const uint SigWin   = 0x2C86950B;
        const uint SigPosix = 0x1EE922E5;
        const uint SigEncrypt = 0x08D1470F;
        const uint SigDummy = 0x07463307;
        const uint SigBlock = 0x02B50C13;
        const uint SigEnd   = 0x08E28222;
        const uint SigSplit = 0x24f5a262;
        const uint SigSolid = 0x24E5A060;
        const uint SigAlz   = 0x015a4c41;
        const uint SigAlzFile    = 0x015a4c42;
        const uint SigAlzCentral = 0x015a4c43;
        const uint SigAlzEnd     = 0x025a4c43;

        /// <summary>
        /// Returns "EGG" or "ALZ" for a matching first UInt32, or null for a file shorter than four
        /// bytes or one with any other start; Open passes that null straight back.
        /// </summary>
        public static string Sniff(string path)
        {
            var b = new byte[4];
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16))
            {
                if (s.Read(b, 0, 4) < 4) return null;
            }
            uint sig = BitConverter.ToUInt32(b, 0);
            if (sig == SigEgg) return "EGG";
            if (sig == SigAlz) return "ALZ";
            return null;
        }

        public static AeArchive Open(string path)
        {
            string kind = Sniff(path);
            if (kind == null) return null;
            // Sniffing uses the given path, but parsing restarts from Volumes.FirstVolume(path);
            // when Volumes.Find yields null Parts, OpenData reads Path as one plain file.
            path = Volumes.FirstVolume(path);
            var parts = Volumes.Find(path, kind);
            var a = new AeArchive { Kind = kind, Path = path, Parts = parts };
            using (Stream fs = OpenData(a))
            using (var r = new BinaryReader(fs))
            {
                // A truncated read surfaces from BinaryReader as EndOfStreamException; it is
                // rethrown as InvalidDataException so callers handle one corruption type.
                try
                {
                    if (kind == "ALZ") return ReadAlz(fs, r, a);
                    return ReadEgg(fs, r, a);
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException(kind + " 압축 파일이 중간에 끝났습니다(손상되었거나 나눈 압축의 한 조각).");
                }
            }
        }

        /// <summary>
        /// Every offset recorded while parsing is a position in this stream, whether it is a
        /// VolumeStream over several parts or a single FileStream.
        /// </summary>
        public static Stream OpenData(AeArchive a)
        {
            if (a.Parts != null) return new VolumeStream(a.Parts);
            return new FileStream(a.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        }

        /// <summary>
        /// Rejects sizes that are negative or run past the end, e.g. Position 100, Length 150: n =
        /// 50 passes, n = 51 throws, before any seek or allocation uses the value.
        /// </summary>
        static void Need(Stream fs, long n)
        {
            if (n < 0 || n > fs.Length - fs.Position)
                throw new InvalidDataException("압축 안의 크기 값이 파일 밖을 가리킵니다(손상).");
        }

        // ---------------------------------------------------------------- ALZ
        static AeArchive ReadAlz(Stream fs, BinaryReader r, AeArchive a)
        {
            fs.Position = 8; // 파일 머리(8바이트)를 넘김.
            // ALZ names carry no code page of their own, so every name is decoded with code page
            // 949.
            Encoding ko = Encoding.GetEncoding(949);
            for (;;)
            {
                // The loop ends only on an end or central-directory signature; running out of
                // bytes first counts as a missing end marker, and any other signature counts as a
                // damaged entry header.
                if (fs.Length - fs.Position < 4)
                    throw new InvalidDataException("ALZ 끝 표시가 없습니다(손상되었거나 나눈 압축의 조각이 모자람).");
                uint sig = r.ReadUInt32();
                if (sig == SigAlzEnd || sig == SigAlzCentral) break;
                if (sig != SigAlzFile)
                    throw new InvalidDataException("ALZ 항목 머리가 손상됐습니다(위치 " + (fs.Position - 4) + ").");
                // Fixed entry head: 2-byte name length, 1 type byte, 4-byte DOS date-time, 1 flag
                // byte, 1 ignored byte.
                int nameLen = r.ReadUInt16();
                byte fileType = r.ReadByte();
                uint attr = r.ReadUInt32();
                byte comp = r.ReadByte();
                r.ReadByte();
                var e = new AeEntry { DosTime = attr, MTimeUtc = DosToUtc(attr) };
                // The high nibble of comp is the width of each size field; e.g. comp 0x21 means
                // 2-byte sizes and, through bit 0, encryption. With a nibble of 0, method, CRC and
                // both sizes stay 0 and the entry gets an empty block.
                int sizeUnit = comp >> 4;
                long packSize = 0, unpack = 0;
                int method = 0;
                if (sizeUnit > 0)
                {
                    if (sizeUnit != 1 && sizeUnit != 2 && sizeUnit != 4 && sizeUnit != 8)
                        throw new InvalidDataException("ALZ 크기 칸 길이가 잘못됐습니다.");
                    method = r.ReadByte();
                    r.ReadByte();
                    e.Crc = r.ReadUInt32();
                    e.HasCrc = true;
                    packSize = ReadSized(r, sizeUnit);
                    unpack = ReadSized(r, sizeUnit);
                }
                Need(fs, nameLen);
                e.Name = ko.GetString(r.ReadBytes(nameLen));
                e.IsDir = (fileType & 0x10) != 0;
                e.Size = unpack;
                // Bit 0 of comp marks a Zipcrypto entry whose 12-byte encryption header sits
                // between the name and the packed data.
                if ((comp & 0x01) != 0)
                {
                    e.Enc = 1;                  // ALZ 암호는 Zipcrypto
                    Need(fs, 12);
                    e.EncHeader = r.ReadBytes(12);
                }
                Need(fs, packSize);
                // ALZ method numbers are mapped onto Decode's numbering: 2 becomes Deflate (1), 1
                // becomes Bzip2 (2), 0 stays Store, and any other value becomes 100 + method,
                // which Decode rejects as unknown.
                e.Blocks.Add(new AeBlock
                {
                    Method = (method == 2) ? 1 : (method == 1) ? 2 : (method == 0 ? 0 : 100 + method),
                    Offset = fs.Position, PackSize = packSize, UnpackSize = unpack, Crc = e.Crc
                });
                // Packed data is skipped, not read; Need above has already checked that it fits in
                // the stream.
                fs.Position += packSize;
                a.Entries.Add(e);
            }
            return a;
        }

        /// <summary>
        /// Reads an unsigned size of 1, 2, 4 or 8 bytes; the 8-byte case is signed on disk, so
        /// negative values are rejected to keep later position arithmetic valid.
        /// </summary>
        static long ReadSized(BinaryReader r, int n)
        {
            switch (n)
            {
                case 1: return r.ReadByte();
                case 2: return r.ReadUInt16();
                case 4: return r.ReadUInt32();
                default:
                    long v = r.ReadInt64();
                    if (v < 0) throw new InvalidDataException("ALZ 크기 값이 잘못됐습니다.");
                    return v;
            }
        }

        // ---------------------------------------------------------------- EGG

        static AeArchive ReadEgg(Stream fs, BinaryReader r, AeArchive a)
        {
            // 머리 칸 고리
            fs.Position = 14; // 머리(14바이트)를 넘김.
            // Header extra fields run until the end signature; only the solid marker is kept, and
            // every field's body is skipped.
            for (;;)
            {
                uint sig = r.ReadUInt32();
                if (sig == SigEnd) break;
                if (sig == SigSolid) a.Solid = true;
                SkipExtra(fs, r);
            }
            // 파일 항목 고리
            var byIndex = new Dictionary<uint, AeEntry>();
            long next;
            // Each pass reads one record: a comment (skipped), a solid block (collected), or a
            // file header with its extra fields and, in non-solid archives, its following blocks.
            for (;;)
            {
                if (fs.Length - fs.Position < 4)
                    throw new InvalidDataException("EGG 끝 표시가 없습니다(손상).");
                uint sig = r.ReadUInt32();
                if (sig == SigEnd) break;
                if (sig == SigComment) { SkipExtra(fs, r); continue; }
                // In a solid archive block records stand alone between file headers; they go into
                // SolidBlocks, and the entries themselves get no blocks.
                if (sig == SigBlock && a.Solid)
                {
                    a.SolidBlocks.Add(ReadBlock(fs, r));
                    continue;
                }
                if (sig != SigFile)
                    throw new InvalidDataException("EGG 항목 머리가 손상됐습니다(위치 " + (fs.Position - 4) + ").");
                uint index = r.ReadUInt32();
                // The header's 64-bit size becomes Size; negative values are rejected.
                long infoSize = r.ReadInt64();
                if (infoSize < 0) throw new InvalidDataException("EGG 파일 크기가 잘못됐습니다.");
                var e = new AeEntry { Size = infoSize };
                uint parentIndex = 0;
                bool hasParent = false;
                for (;;)
                {
                    uint t = r.ReadUInt32();
                    if (t == SigEnd) break;
                    byte flag = r.ReadByte();
                    // Bit 0 of the field flag selects a 4-byte body size instead of a 2-byte one.
                    long vsize = (flag & 0x01) != 0 ? r.ReadUInt32() : r.ReadUInt16();
                    Need(fs, vsize);
                    // next marks the end of this field's body, so the position is reset to it
                    // below whether a branch reads all, part or none of the body.
                    next = fs.Position + vsize;
                    if (t == SigName)
                    {
                        int codepage = 0;
                        long strLen = vsize;
                        // Flag 0x08 puts a 2-byte code page first and flag 0x10 a 4-byte parent
                        // index; each shortens the remaining name bytes, e.g. vsize 20 with both
                        // flags leaves 14 name bytes.
                        if ((flag & 0x08) != 0) { codepage = r.ReadUInt16(); strLen -= 2; }
                        if ((flag & 0x10) != 0) { parentIndex = r.ReadUInt32(); hasParent = true; strLen -= 4; }
                        if (strLen < 0) throw new InvalidDataException("EGG 이름 칸이 잘못됐습니다.");
                        byte[] nb = r.ReadBytes((int)strLen);
                        Encoding enc = Encoding.UTF8;
                        // A code page of 0, or one the runtime cannot supply, leaves the name
                        // decoded as UTF-8.
                        if (codepage != 0)
                        {
                            try { enc = Encoding.GetEncoding(codepage); }
                            catch (ArgumentException) { }
                            catch (NotSupportedException) { }
                        }
                        e.Name = enc.GetString(nb);
                    }
                    else if (t == SigWin && vsize >= 9)
                    {
                        // The Windows field holds an 8-byte FILETIME and one attribute byte; a
                        // time of 0 or one out of DateTime's range leaves MTimeUtc unset.
                        long ft = r.ReadInt64();
                        byte attrib = r.ReadByte();
                        if (ft > 0)
                        {
                            try { e.MTimeUtc = DateTime.FromFileTimeUtc(ft); }
                            catch (ArgumentException) { }
                        }
                        if ((attrib & 0x80) != 0) e.IsDir = true;
                    }
                    else if (t == SigEncrypt && vsize >= 1)
                    {
                        // Encryption ids 0, 1 and 2 map to Enc 1, 2 and 3; any other id becomes
                        // 99, which Decrypt reports as unsupported.
                        int id = r.ReadByte();
                        e.Enc = id == 0 ? 1 : id == 1 ? 2 : id == 2 ? 3 : 99; // 0=Zipcrypto,1=AES-128,2=AES-256
                        // Everything after the id byte is kept raw as EncHeader; Decrypt parses it
                        // later according to Enc.
                        e.EncHeader = r.ReadBytes((int)vsize - 1);
                    }
                    else if (t != SigPosix && t != SigComment && t != SigDummy
                          && t != SigName && t != SigWin && t != SigEncrypt)
                    {
                        // Known field types skipped on purpose, including too-short Windows or
                        // encryption fields, add no warning; only unrecognised types do.
                        a.Warnings.Add("모르는 EGG 칸을 건너뜀: " + t.ToString("X8"));
                    }
                    fs.Position = next;
                }
                AeEntry parent;
                // The parent is looked up among entries already read, so a parent index that
                // appears later or not at all leaves the name unprefixed.
                if (hasParent && byIndex.TryGetValue(parentIndex, out parent) && parent.Name != null)
                {
                    e.Depth = parent.Depth + 1;
                    // Once a parent's depth reaches 1024 the child takes the parent's name
                    // unchanged, which caps how long chained names can grow.
                    e.Name = parent.Depth >= 1024 ? parent.Name
                        : parent.Name.TrimEnd('/', '\\') + "/" + e.Name;
                }
                // Entries are indexed by their header index so later children can find them as
                // parents; a repeated index replaces the earlier mapping.
                byIndex[index] = e;
                // Blocks directly following a file header belong to it; the loop peeks a UInt32
                // and rewinds when it is not a block signature, so the next record is read intact.
                if (!a.Solid)
                {
                    while (fs.Length - fs.Position >= 4)
                    {
                        long p = fs.Position;
                        if (r.ReadUInt32() != SigBlock) { fs.Position = p; break; }
                        e.Blocks.Add(ReadBlock(fs, r));
                    }
                }
                // Only a single-block entry takes its block's CRC as the entry CRC; entries with
                // zero or several blocks keep HasCrc false.
                if (e.Blocks.Count == 1) { e.Crc = e.Blocks[0].Crc; e.HasCrc = true; }
                a.Entries.Add(e);
            }
            return a;
        }

        /// <summary>
        /// Block head: method byte, one ignored byte, 4-byte unpacked size, 4-byte packed size,
        /// CRC, then an end signature. Offset is the first packed byte, and the data is skipped
        /// after Need checks that it fits.
        /// </summary>
        static AeBlock ReadBlock(Stream fs, BinaryReader r)
        {
            var b = new AeBlock();
            b.Method = r.ReadByte();
            r.ReadByte();                       // 해시 종류 + 기타
            b.UnpackSize = r.ReadUInt32();
            b.PackSize = r.ReadUInt32();
            b.Crc = r.ReadUInt32();
            if (r.ReadUInt32() != SigEnd)
                throw new InvalidDataException("EGG 블록 머리가 손상됐습니다.");
            b.Offset = fs.Position;
            Need(fs, b.PackSize);
            fs.Position += b.PackSize;
            return b;
        }

        /// <summary>
        /// Skips one extra field body using the same flag rule as the file fields: bit 0 selects a
        /// 4-byte size, otherwise 2 bytes.
        /// </summary>
        static void SkipExtra(Stream fs, BinaryReader r)
        {
            byte flag = r.ReadByte();
            long vsize = (flag & 0x01) != 0 ? r.ReadUInt32() : r.ReadUInt16();
            Need(fs, vsize);
            fs.Position += vsize;
        }

        /// <summary>
        /// Unpacks a DOS date-time: date bits 9–15 plus 1980, 5–8 month, 0–4 day; time bits 11–15
        /// hour, 5–10 minute, 0–4 seconds halved. It is read as local time and then converted to
        /// UTC. Impossible fields such as month 0 yield DateTime.MinValue.
        /// </summary>
        static DateTime DosToUtc(uint dt)
        {
            int date = (int)(dt >> 16), time = (int)(dt & 0xFFFF);
            try
            {
                return new DateTime((date >> 9 & 0x7F) + 1980, date >> 5 & 0x0F, date & 0x1F,
                    time >> 11 & 0x1F, time >> 5 & 0x3F, (time & 0x1F) * 2,
                    DateTimeKind.Local).ToUniversalTime();
            }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        // ------------------------------------------------------ 푸는 쪽 연결

        /// <summary>블록들(개별·Solid)을 차례로 이은 흐름 — 끝난 블록은 검사값까지 본다.</summary>
        sealed class BlockChain : Stream
        {
            readonly List<AeBlock> _blocks;
            readonly Func<AeBlock, Stream> _open;
            /// <summary>
            /// _raw is the block's undecoded stream, kept so an AES stream can be verified after
            /// decoding ends; _cur is the decoder reading from it.
            /// </summary>
            Stream _cur, _raw;
            /// <summary>
            /// _i starts at -1 so the first Read advances to block 0; _got and _crc restart at 0
            /// for every block.
            /// </summary>
            int _i = -1;
            long _got;
            uint _crc;
            public BlockChain(List<AeBlock> blocks, Func<AeBlock, Stream> open) { _blocks = blocks; _open = open; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                while (true)
                {
                    if (_cur == null)
                    {
                        if (++_i >= _blocks.Count) return 0;
                        _raw = _open(_blocks[_i]);
                        _cur = Decode(_blocks[_i], _raw);
                        _got = 0; _crc = 0;
                    }
                    var blk = _blocks[_i];
                    // Reads are capped at the block's recorded unpacked size, so a decoder that
                    // could yield more never spills into the next block.
                    int take = (int)Math.Min(count, blk.UnpackSize - _got);
                    int r = take > 0 ? _cur.Read(buffer, offset, take) : 0;
                    if (r > 0)
                    {
                        _crc = Crc32.Update(_crc, buffer, offset, r);
                        _got += r;
                        return r;
                    }
                    // 끝: 칸에 적힌 푼 길이에 닿았는지 보고, 검사값과 AES 표시까지 맞춘 뒤 넘어간다
                    if (_got != blk.UnpackSize)
                        throw new InvalidDataException("블록 내용이 적힌 크기보다 짧습니다(손상).");
                    // After the length check the running CRC must equal the block's CRC; a wrong
                    // Zipcrypto password usually shows up here.
                    if (_crc != blk.Crc)
                        throw new InvalidDataException("CRC가 맞지 않습니다(파일 손상 또는 틀린 암호).");
                    // For AES data the authentication code is checked only once the whole block
                    // has been read.
                    var wz = _raw as WinZipAesStream;
                    if (wz != null) wz.Verify();
                    // Clearing _cur makes the next loop pass open the following block, or return 0
                    // after the last.
                    _cur.Dispose(); _cur = null;
                }
            }
            /// <summary>
            /// Only the current decoder is disposed; finished blocks were disposed as they ended.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && _cur != null) _cur.Dispose();
                base.Dispose(disposing);
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// An entry without blocks reads as empty, which covers both empty entries and entries of a
        /// solid archive, whose data is in SolidBlocks. Otherwise each block is opened lazily
        /// through Decrypt with the same password.
        /// </summary>
        public static Stream OpenEntry(Stream fs, AeArchive a, AeEntry e, string password)
        {
            if (e.Blocks.Count == 0) return new MemoryStream(new byte[0]);
            return new BlockChain(e.Blocks, b => Decrypt(fs, a, e, b, password));
        }

        /// <summary>EGG Solid: 블록들을 차례로 이은 한 흐름.</summary>
        public static Stream OpenSolid(Stream fs, AeArchive a)
        {
            // Solid blocks are opened as plain slices with no decryption step, then decoded and
            // checked like entry blocks.
            return new BlockChain(a.SolidBlocks, b => new SubStream(fs, b.Offset, b.PackSize));
        }

        /// <summary>
        /// Returns a stream yielding the block's packed bytes after decryption, ready for Decode. A
        /// null password on an encrypted entry, or no candidate that passes the header check,
        /// throws WrongPasswordException.
        /// </summary>
        static Stream Decrypt(Stream fs, AeArchive a, AeEntry e, AeBlock b, string password)
        {
            var sub = new SubStream(fs, b.Offset, b.PackSize);
            if (e.Enc == 0) return sub;
            if (password == null) throw new WrongPasswordException();
            if (e.Enc == 1) // Zipcrypto
            {
                // Each byte form from ZipReader.PasswordBytes is tried in turn, and the first that
                // passes the check byte wins.
                foreach (var pb in ZipReader.PasswordBytes(password))
                {
                    uint[] keys = ZipCryptoStream.InitKeys(pb);
                    // The header is cloned because it is decrypted in place and must stay intact
                    // for the next candidate.
                    byte[] hdr = (byte[])e.EncHeader.Clone();
                    if (hdr.Length < 12) throw new InvalidDataException("암호 머리가 잘못됐습니다.");
                    ZipCryptoStream.DecryptInPlace(keys, hdr, 0, 12);
                    // For EGG headers of at least 16 bytes the expected value comes from bytes
                    // 12–15; otherwise it is the entry CRC. Its top byte is compared with
                    // decrypted byte 11.
                    uint chk = a.Kind == "EGG" && e.EncHeader.Length >= 16
                        ? BitConverter.ToUInt32(e.EncHeader, 12) : e.Crc;
                    byte check = (byte)(chk >> 24);
                    byte check2 = (byte)((e.DosTime >> 8) & 0xFF);
                    // ALZ also accepts the second-lowest byte of the DOS time as the check byte.
                    if (hdr[11] == check || (a.Kind == "ALZ" && hdr[11] == check2))
                        return new ZipCryptoStream(sub, keys);
                }
                throw new WrongPasswordException();
            }
            if (e.Enc == 2 || e.Enc == 3) // AES-128, AES-256
            {
                // AES-128 gives salt 8 and key 16 bytes; AES-256 gives salt 16 and key 32.
                int mul = e.Enc == 2 ? 1 : 3;
                int saltLen = 4 * mul + 4;
                int keyLen = 8 * mul + 8;
                byte[] hdr = e.EncHeader;
                // Header layout: salt, 2 verifier bytes, then a 10-byte authentication code; e.g.
                // AES-256 needs at least 16 + 2 + 10 = 28 bytes.
                if (hdr.Length < saltLen + 2 + 10)
                    throw new InvalidDataException("AES 암호 머리가 잘못됐습니다.");
                var salt = new byte[saltLen];
                Buffer.BlockCopy(hdr, 0, salt, 0, saltLen);
                foreach (var pb in ZipReader.PasswordBytes(password))
                {
                    // The password and salt are stretched with 1000 iterations into an encryption
                    // key, a MAC key and 2 verifier bytes, in that order.
                    var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(pb, salt, 1000);
                    byte[] derived = kdf.GetBytes(2 * keyLen + 2);
                    // A candidate whose derived verifier differs from the header's 2 bytes is
                    // skipped without building a stream.
                    if (derived[2 * keyLen] != hdr[saltLen] || derived[2 * keyLen + 1] != hdr[saltLen + 1]) continue;
                    var encKey = new byte[keyLen];
                    var macKey = new byte[keyLen];
                    Buffer.BlockCopy(derived, 0, encKey, 0, keyLen);
                    Buffer.BlockCopy(derived, keyLen, macKey, 0, keyLen);
                    var mac = new byte[10];
                    Buffer.BlockCopy(hdr, saltLen + 2, mac, 0, 10);
                    // The stored 10-byte code is handed over as a stream so WinZipAesStream.Verify
                    // can compare it once the block is fully read.
                    return new WinZipAesStream(sub, new SubStream(new MemoryStream(mac), 0, 10), encKey, macKey);
                }
                throw new WrongPasswordException();
            }
            // Only Enc values 1, 2 and 3 are handled; 99 and any other value end here.
            throw new UnsupportedArchiveException("이 암호 방식은 아직 풀 수 없습니다.");
        }

        /// <summary>
        /// Maps the normalised method number to a decoder over the packed stream: 0 Store, 1
        /// Deflate, 2 Bzip2, 4 LZMA; 3 and any other value throw.
        /// </summary>
        static Stream Decode(AeBlock b, Stream packed)
        {
            switch (b.Method)
            {
                case 0: return packed;                                            // Store
                case 1: return new System.IO.Compression.DeflateStream(packed,    // Deflate
                                System.IO.Compression.CompressionMode.Decompress, false);
                case 2: return new LibFilterStream(packed, null, null);           // Bzip2
                case 4:            // LZMA: 원본의 4바이트 머리 + 속성 5바이트, 푼 크기는 칸에서
                {
                    // The LZMA block starts with 4 bytes whose bytes 2–3, little-endian, give the
                    // property length; only 5 is accepted.
                    var hdr = new byte[4]; ReadFull(packed, hdr);
                    int nprop = hdr[2] | (hdr[3] << 8);
                    if (nprop != 5) throw new InvalidDataException("LZMA 속성 길이가 잘못됐습니다.");
                    var props = new byte[5]; ReadFull(packed, props);
                    var prefix = new byte[13];
                    Buffer.BlockCopy(props, 0, prefix, 0, 5);
                    // The 13-byte prefix is the 5 property bytes followed by the block's unpacked
                    // size as 8 bytes, taken from the block header.
                    Buffer.BlockCopy(BitConverter.GetBytes(b.UnpackSize), 0, prefix, 5, 8);
                    return new LibFilterStream(packed, prefix, null);
                }
                case 3: throw new UnsupportedArchiveException("AZO 압축 방식은 아직 풀 수 없습니다(공개된 명세가 없음).");
            }
            throw new UnsupportedArchiveException("모르는 압축 방식(" + b.Method + ")입니다.");
        }

        /// <summary>
        /// Fills buf completely; a stream that ends first throws instead of returning a partial
        /// header.
        /// </summary>
        static void ReadFull(Stream s, byte[] buf)
        {
            int o = 0;
            while (o < buf.Length)
            {
                int r = s.Read(buf, o, buf.Length - o);
                if (r <= 0) throw new InvalidDataException("압축 자료가 중간에 끝났습니다.");
                o += r;
            }
        }
    }
}
