/*
 * Reads a 7z archive's index and turns each folder (a chain of coders) into a readable decoded
 * stream. Open checks the 32-byte start header, reads and CRC-checks the header block, and parses
 * it into an SzArchive. If that block is an encoded header, Open decodes it through the same
 * folder path and parses the result again. Parsing fills pack positions, folders with their coder
 * graphs, per-file stream sizes and CRCs, and then the entries, which are matched to folders in
 * order. OpenFolder walks from the main coder through bonds down to packed byte ranges of the
 * file, and SzBuf is the bounds-checked cursor every parse step reads through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GaltaLia
{
	// ================================================================
	// 7z 목록 읽기와 풀기 갈래(코더 사슬) 열기.
	// 논솔리드·여러 갈래(솔리드) 둘 다 SzFolder 스트림 풀기로 같은 경로를 씁니다.
	// Copy·LZMA·LZMA2·AES·필터(BCJ/BCJ2·Delta·ARM·ARM64·ARMT)·PPMd·
	// BZip2·Deflate 를 지원합니다. 머리 암호(-mhe=on) 목록은 암호가 있으면
	// 풀고, 모르는 압축 방식은 UnsupportedArchiveException 으로 알립니다.
	// ================================================================
	public static class SevenZip
	{
		// 알려진 코더 번호(원천과 같은 값)
		public const string IdCopy = "00"; // Copy
		/// <summary>
		/// Ids are the raw coder id bytes as uppercase hex without dashes, the same form ReadFolder
		/// builds, so Decoder can switch on them directly.
		/// </summary>
		public const string IdLzma = "030101";
		public const string IdLzma2 = "21";
		public const string IdDeflate = "040108";
		public const string IdBzip2 = "040202";
		public const string IdPpmd = "030401";
		public const string IdAes = "06F10701";
		public const string IdBcj = "03030103"; // BCJ x86
		public const string IdBcj2 = "0303011B"; // BCJ2(x86) — 갈래 넷
		public const string IdArm64 = "0A"; // ARM64
		public const string IdArm = "03030501"; // ARM
		public const string IdArmt = "03030701"; // ARM Thumb
		public const string IdDelta = "03"; // Delta

		// 헤더 표식(원천 7Zip.h 값)
		private const byte kEnd = 0x00, kHeader = 0x01, kArchiveProperties = 0x02;
		private const byte kAdditionalStreamsInfo = 0x03, kMainStreamsInfo = 0x04;
		private const byte kFilesInfo = 0x05, kPackInfo = 0x06, kUnpackInfo = 0x07;
		private const byte kSubStreamsInfo = 0x08, kSize = 0x09, kCrc = 0x0A;
		private const byte kFolder = 0x0B, kCodersUnpackSize = 0x0C, kNumUnpackStream = 0x0D;
		private const byte kEmptyStream = 0x0E, kEmptyFile = 0x0F, kAnti = 0x10;
		private const byte kName = 0x11, kMTime = 0x14, kWinAttributes = 0x15;
		private const byte kEncodedHeader = 0x17;

		/// <summary>
		/// This limit applies to the stored header block; a decoded inner header has its own 512
		/// MiB limit in Open.
		/// </summary>
		private const long MaxHeader = 256L * 1024 * 1024; // 헤더(목록) 풀기 한도

		/// <summary>
		/// This returns the exception rather than throwing it, so callers write throw Bad() and
		/// SzBuf shares the same message.
		/// </summary>
		internal static InvalidDataException Bad() { return new InvalidDataException("7z 목록이 손상됐습니다."); }

		/// <summary>첫 여섯 바이트가 7z 표식인가.</summary>
		public static bool IsSevenZ(Stream fs)
		{
			var p = new byte[6];
			// The method rewinds the stream itself and leaves its position just after the bytes it
			// read.
			fs.Position = 0;
			if (ReadUpTo(fs, p) < 6) return false;
			return p[0] == 0x37 && p[1] == 0x7A && p[2] == 0xBC && p[3] == 0xAF && p[4] == 0x27 && p[5] == 0x1C;
		}

		/// <summary>엔진이 풀 수 없는 모양의 7z 인가. 암호가 붙었거나 PPMd 압축.</summary>
		public static bool NeedsOwnEngine(Stream fs)
		{
			try
			{
				// Probe mode is used here, so a header-encrypted archive returns before any
				// password is needed. A wrong-password exception counts as encrypted, and any
				// other failure counts as not needing the engine.
				if (!IsSevenZ(fs)) return false;
				var a = Open(fs, null, true);
				return a.Encrypted || a.Folders.Any(f => f.Coders.Any(c => c.Id == IdPpmd));
			}
			catch (WrongPasswordException) { return true; } // 암호가 붙었다는 표식
			catch { return false; }
		}

		/// <summary>7z 목록을 읽습니다. 머리 암호(-mhe=on): probe 는 암호 걸림만 알리고 끝냅니다.</summary>
		public static SzArchive Open(Stream fs, string password, bool probe = false)
		{
			var sig = new byte[32];
			fs.Position = 0;
			if (ReadUpTo(fs, sig) < 32 || !IsSevenZ(new MemoryStream(sig))) throw new InvalidDataException("7z 가 아닙니다.");
			// Start header layout: a 4-byte CRC at offset 8 covers the 20 bytes from offset 12,
			// which hold the next-header offset, its size, and its CRC at offset 28.
			if (Crc32.Update(0u, sig, 12, 20) != BitConverter.ToUInt32(sig, 8)) throw new InvalidDataException("7z 시작 머리가 손상됐습니다.");
			long off = BitConverter.ToInt64(sig, 12), size = BitConverter.ToInt64(sig, 20);
			uint crc = BitConverter.ToUInt32(sig, 28);
			var a = new SzArchive();
			// A header size of zero means an empty archive, so the SzArchive is returned with
			// nothing in it.
			if (size == 0) return a;
			// Offsets are relative to the end of the 32-byte start header. Because off is already
			// non-negative, 32 + off < 32 can only be true when the addition overflows, for
			// example off = long.MaxValue.
			if (off < 0 || size < 0 || size > MaxHeader || 32 + off + size > fs.Length || 32 + off < 32)
				throw new InvalidDataException("7z 목록 위치가 잘못됐습니다(파일이 잘렸거나 손상).");
			var hs = new byte[size];
			fs.Position = 32 + off;
			if (ReadUpTo(fs, hs) < hs.Length) throw new InvalidDataException("7z 목록이 중간에 끝났습니다.");
			if (Crc32.Update(0u, hs, 0, hs.Length) != crc) throw new InvalidDataException("7z 목록의 CRC 가 맞지 않습니다(손상).");
			// Each pass parses hs. A plain header ends the loop, while an encoded header describes
			// a folder whose output is the next header to parse. Depth above 4 throws, so at most
			// five nested decodes are done.
			for (int depth = 0; ; depth++)
			{
				var b = new SzBuf(hs);
				byte t = b.Byte();
				if (t == kHeader)
				{
					ReadHeader(b, a);
					return a;
				}
				if (t != kEncodedHeader || depth > 4) throw Bad();
				// 풀림 갈래(목록 자체가 압축·머리 암호화)
				var h = new SzArchive();
				ReadStreamsInfo(b, h);
				if (h.Folders.Count == 0) throw Bad();
				var fo = h.Folders[0];
				if (fo.Encrypted)
				{
					// The flag is set before decoding so that both the probe return and a later
					// failure still report header encryption.
					a.HeaderEncrypted = true; // 풀기 전에 표시
					if (probe) return a;
					if (password == null) throw new WrongPasswordException();
				}
				long usize = fo.Size;
				if (usize < 0 || usize > 512 * 1024 * 1024) throw new InvalidDataException("7z 목록이 너무 큽니다.");
				var nh = new byte[usize];
				// For an encrypted header, any decode or CRC failure other than an unsupported
				// method is reported as a wrong password, because a bad key shows up as garbage.
				try
				{
					using (var s = OpenFolder(fs, h, 0, password))
						if (ReadUpTo(s, nh) < usize) throw new InvalidDataException("7z 목록이 중간에 끝났습니다.");
					if (fo.Crc.HasValue && Crc32.Update(0u, nh, 0, nh.Length) != fo.Crc.Value)
						throw new InvalidDataException("7z 목록의 CRC 가 맞지 않습니다.");
				}
				catch (Exception ex)
				{
					if (fo.Encrypted && !(ex is UnsupportedArchiveException)) throw new WrongPasswordException();
					throw;
				}
				hs = nh; // 풀린 안쪽 목록을 다시 읽음
			}
		}

		// ---------- Archive/Header ----------

		private static void ReadHeader(SzBuf b, SzArchive a)
		{
			// Sections must come in this order: properties, additional streams, main streams,
			// files, end. Each optional block is consumed only when its marker is the current
			// byte.
			byte t = b.Byte();
			if (t == kArchiveProperties) // 나중 자리 목록은 건너뜀
			{
				// Each property is followed by its byte length, so unknown properties are skipped
				// without being understood.
				while (true) { byte p = b.Byte(); if (p == kEnd) break; b.Skip(b.Long()); }
				t = b.Byte();
			}
			if (t == kAdditionalStreamsInfo)
			{
				ReadStreamsInfo(b, new SzArchive()); // 읽고 버림
				t = b.Byte();
			}
			if (t == kMainStreamsInfo)
			{
				ReadStreamsInfo(b, a);
				t = b.Byte();
			}
			if (t == kFilesInfo) { ReadFiles(b, a); t = b.Byte(); }
			else if (a.Folders.Count > 0) throw Bad();
			if (t != kEnd) throw Bad();
		}

		private static void ReadStreamsInfo(SzBuf b, SzArchive a)
		{
			byte t = b.Byte();
			if (t == kPackInfo)
			{
				// Stored pack offsets are relative to the end of the start header; adding 32 makes
				// PackPos absolute file offsets.
				long pos = 32 + b.Long();
				int num = b.Count();
				a.PackSizes = new long[num]; a.PackPos = new long[num];
				while ((t = b.Byte()) != kEnd)
				{
					if (t == kSize) for (int i = 0; i < num; i++) a.PackSizes[i] = b.Long();
					else if (t == kCrc) ReadDigests(b, num); // 읽고 버림
					else throw Bad();
				}
				long p = pos;
				// Pack streams lie back to back. For example, pos 32 with sizes 100 and 50 gives
				// PackPos 32 and 132, and a negative running total means overflow.
				for (int i = 0; i < num; i++) { a.PackPos[i] = p; p += a.PackSizes[i]; if (p < 0) throw Bad(); }
				t = b.Byte();
			}
			if (t == kUnpackInfo)
			{
				if (b.Byte() != kFolder) throw Bad();
				int num = b.Count();
				if (b.Byte() != 0) throw Bad(); // 바깥 자료는 받지 않음(원천과 같은 규칙)
				int pack = 0;
				for (int i = 0; i < num; i++)
				{
					var f = ReadFolder(b);
					// Folders use pack streams in sequence. A one-input folder followed by a BCJ2
					// folder with four packed inputs gets FirstPack 0 and then 1.
					f.FirstPack = pack;
					pack += f.Packed.Length;
					if (pack > a.PackSizes.Length) throw Bad();
					a.Folders.Add(f);
				}
				if (b.Byte() != kCodersUnpackSize) throw Bad();
				foreach (var f in a.Folders)
				{
					// There is one unpack size per coder, because ReadFolder only accepts coders
					// with a single output.
					f.UnpackSizes = new long[f.Coders.Count];
					for (int i = 0; i < f.UnpackSizes.Length; i++) f.UnpackSizes[i] = b.Long();
				}
				while ((t = b.Byte()) != kEnd)
				{
					if (t == kCrc)
					{
						var d = ReadDigests(b, num);
						for (int i = 0; i < num; i++) a.Folders[i].Crc = d[i];
					}
					else throw Bad();
				}
				t = b.Byte();
			}
			var sizes = new List<long>();
			var crcs = new List<uint?>();
			if (t == kSubStreamsInfo)
			{
				t = b.Byte();
				// Without this marker, each folder keeps the NumStreams value that SzFolder starts
				// with.
				if (t == kNumUnpackStream) { foreach (var f in a.Folders) f.NumStreams = b.Count(); t = b.Byte(); }
				foreach (var f in a.Folders)
				{
					if (f.NumStreams == 0) continue;
					long sum = 0;
					if (t == kSize)
					{
						// All but the last substream size are stored, and the last one is the
						// remainder. Size 1000 with three streams listed as 300 and 200 gives a
						// last size of 500.
						for (int i = 1; i < f.NumStreams; i++)
						{
							long s = b.Long(); sizes.Add(s); sum += s;
							if (sum < 0) throw Bad();
						}
					}
					else if (f.NumStreams > 1) throw Bad();
					if (sum > f.Size) throw Bad();
					sizes.Add(f.Size - sum);
				}
				if (t == kSize) t = b.Byte();
				int numDigests = 0;
				// A folder holding a single stream whose folder CRC is already known reuses that
				// CRC. Digests are stored only for the other streams, so the count must skip these
				// folders.
				foreach (var f in a.Folders) if (!(f.NumStreams == 1 && f.Crc.HasValue)) numDigests += f.NumStreams;
				uint?[] digests = null;
				while (t != kEnd) { if (t == kCrc) digests = ReadDigests(b, numDigests); else throw Bad(); t = b.Byte(); }
				int di = 0;
				foreach (var f in a.Folders)
				{
					if (f.NumStreams == 1 && f.Crc.HasValue) crcs.Add(f.Crc);
					else for (int i = 0; i < f.NumStreams; i++) crcs.Add(digests == null ? null : digests[di++]);
				}
				t = b.Byte();
			}
			else
			{
				// Without substream info, each folder is exactly one stream with the folder's own
				// size and CRC.
				foreach (var f in a.Folders) { sizes.Add(f.Size); crcs.Add(f.Crc); }
			}
			if (t != kEnd) throw Bad();
			a.StreamSizes = sizes;
			a.StreamCrcs = crcs;
		}

		private static SzFolder ReadFolder(SzBuf b)
		{
			var f = new SzFolder();
			int numCoders = b.Count(64);
			if (numCoders == 0) throw Bad();
			int numIn = 0;
			for (int i = 0; i < numCoders; i++)
			{
				byte flags = b.Byte();
				// Flag bits: 0x80 is rejected, the low four bits give the id length, 0x10 means
				// explicit input and output counts follow, and 0x20 means properties follow.
				if ((flags & 0x80) != 0) throw new UnsupportedArchiveException("이 7z 의 풀기 방식 적음 꼴은 아직 모릅니다.");
				var id = b.Bytes(flags & 0xF);
				int ci = 1, co = 1;
				if ((flags & 0x10) != 0) { ci = b.Count(64); co = b.Count(64); }
				if (co != 1) throw new UnsupportedArchiveException("이 7z 의 코더 꼴(나가는 칸 여럿)은 아직 풀지 못합니다.");
				byte[] props = (flags & 0x20) != 0 ? b.Bytes(b.Count()) : new byte[0];
				f.Coders.Add(new SzCoder { Id = BitConverter.ToString(id).Replace("-", ""), NumIn = ci, Props = props });
				numIn += ci;
			}
			// Every coder except one feeds another coder. Each bond pairs a folder-wide input
			// index with the index of the coder whose single output drives it.
			for (int i = 0; i < numCoders - 1; i++)
			{
				int inIdx = b.Count(numIn - 1), outIdx = b.Count(numCoders - 1);
				f.Bonds.Add(new[] { inIdx, outIdx });
			}
			// Inputs not fed by a bond are read from pack streams. A BCJ2 folder with BCJ2 (4
			// inputs) plus three one-input coders has 7 inputs minus 3 bonds, giving 4 packed
			// inputs.
			int numPacked = numIn - (numCoders - 1);
			if (numPacked < 1) throw Bad();
			f.Packed = new int[numPacked];
			if (numPacked == 1)
			{
				// With a single packed stream its index is not stored, so the first input that no
				// bond uses is chosen.
				f.Packed[0] = -1; // 원천과 같은 규칙 — 가는 칸이 하나일 때는 적지 않고 비운 칸을 고름
				int i = 0;
				while (i < numIn)
				{
					if (!f.Bonds.Any(x => x[0] == i)) { f.Packed[0] = i; break; }
					i++;
				}
				if (f.Packed[0] < 0) throw Bad();
			}
			else { for (int i = 0; i < numPacked; i++) f.Packed[i] = b.Count(numIn - 1); }
			// --- 토폴로지 확인(순서 고리·고유하지 않은 적음도 여기서 잡음) ---
			var inSeen = new HashSet<int>();
			var outSeen = new HashSet<int>();
			// Each input and each output may appear in only one bond, and packed inputs must not
			// also be bond targets.
			foreach (var bd in f.Bonds)
				if (!inSeen.Add(bd[0]) || !outSeen.Add(bd[1])) throw Bad();
			foreach (var pi in f.Packed) if (!inSeen.Add(pi)) throw Bad(); // 겹친 자리
			// 주 코더에서 출발해 모든 코더를 거쳐(빠진 코더·곁가지 고리도 잡힘)
			var seen = new HashSet<int>();
			var stack = new Stack<int>();
			stack.Push(f.MainCoder());
			while (stack.Count > 0)
			{
				int ci = stack.Pop();
				// The walk follows bonds from each coder's inputs back to the coder producing
				// them. Meeting a coder twice means a cycle or a shared output, and fewer coders
				// seen than declared means one is unreachable.
				if (!seen.Add(ci)) throw Bad(); // 목록에 한 번(순환·공유)
				int first = 0;
				// A coder's first input index is the sum of NumIn over earlier coders. With NumIn
				// values 4, 1, 1, 1, coder 2 starts at input 5.
				for (int i = 0; i < ci; i++) first += f.Coders[i].NumIn;
				for (int k = 0; k < f.Coders[ci].NumIn; k++)
				{
					int src = first + k;
					var bd = f.Bonds.FirstOrDefault(x => x[0] == src);
					if (bd != null) stack.Push(bd[1]);
				}
			}
			if (seen.Count != numCoders) throw Bad();
			return f;
		}

		private static uint?[] ReadDigests(SzBuf b, int n)
		{
			var defined = ReadDefined(b, n);
			var d = new uint?[n];
			for (int i = 0; i < n; i++) if (defined[i]) d[i] = b.UInt32();
			return d;
		}

		private static bool[] ReadDefined(SzBuf b, int n)
		{
			// A nonzero "all defined" byte marks every item as present; otherwise an explicit bit
			// vector follows.
			if (b.Byte() != 0) { var all = new bool[n]; for (int i = 0; i < n; i++) all[i] = true; return all; }
			return ReadBits(b, n);
		}

		private static bool[] ReadBits(SzBuf b, int n)
		{
			var v = new bool[n];
			byte cache = 0;
			for (int i = 0; i < n; i++)
			{
				if ((i & 7) == 0) cache = b.Byte();
				// Bits are read most significant first and a new byte starts every eight items, so
				// a byte of 0xA0 marks items 0 and 2.
				v[i] = (cache & (0x80 >> (i & 7))) != 0;
			}
			return v;
		}

		private static void ReadFiles(SzBuf b, SzArchive a)
		{
			int num = b.Count();
			bool[] empty = null, emptyDir = null, anti = null;
			int emptyNum = 0;
			string[] names = null;
			long?[] mtimes = null;
			uint?[] attribs = null;
			while (true)
			{
				byte t = b.Byte();
				if (t == kEnd) break;
				long size = b.Long();
				// Each property is parsed inside its own sized sub-buffer. An unknown type falls
				// through the switch, and its bytes are still skipped because Sub advances the
				// parent.
				var p = b.Sub(size);
				switch (t)
				{
					// The empty-file and anti vectors only cover entries without a stream, so
					// their length is the number of set bits here.
					case kEmptyStream: empty = ReadBits(p, num); emptyNum = empty.Count(x => x); break;
					case kEmptyFile: emptyDir = ReadBits(p, emptyNum); break;
					case kAnti: anti = ReadBits(p, emptyNum); break;
					case kName:
						if (p.Byte() != 0) throw new UnsupportedArchiveException("7z 이름이 바깥 자료에 있어 아직 풀지 못합니다.");
						names = new string[num];
						var nb = p.Bytes(p.Left);
						int pos = 0;
						for (int i = 0; i < num; i++)
						{
							int q = pos;
							// Names are NUL-terminated UTF-16LE, scanned two bytes at a time.
							// Running out before a double zero throws instead of reading past the
							// data.
							while (true) { if (q + 1 >= nb.Length) throw Bad(); if (nb[q] == 0 && nb[q + 1] == 0) break; q += 2; }
							names[i] = System.Text.Encoding.Unicode.GetString(nb, pos, q - pos);
							pos = q + 2;
						}
						break;
					case kMTime:
						var defT = ReadDefined(p, num);
						if (p.Byte() != 0) throw new UnsupportedArchiveException("7z 시간이 바깥 자료에 있어 아직 풀지 못합니다.");
						mtimes = new long?[num];
						for (int i = 0; i < num; i++) if (defT[i]) mtimes[i] = unchecked((long)p.UInt64());
						break;
					case kWinAttributes:
						var defA = ReadDefined(p, num);
						if (p.Byte() != 0) throw new UnsupportedArchiveException("7z 속성이 바깥 자료에 있어 아직 풀지 못합니다.");
						attribs = new uint?[num];
						for (int i = 0; i < num; i++) if (defA[i]) attribs[i] = p.UInt32();
						break;
				}
			}
			// Entries with data take stream sizes in order. The folder index moves on once the
			// current folder's NumStreams are used, which also skips folders with zero streams.
			int si = 0, folderNo = 0, inFolder = 0, emptyIdx = 0;
			for (int i = 0; i < num; i++)
			{
				var e = new SzEntry { Name = names != null ? names[i] : null };
				e.HasStream = empty == null || !empty[i];
				if (e.HasStream)
				{
					if (si >= a.StreamSizes.Count) throw Bad();
					while (folderNo < a.Folders.Count && inFolder >= a.Folders[folderNo].NumStreams) { folderNo++; inFolder = 0; }
					if (folderNo >= a.Folders.Count) throw Bad();
					e.Folder = folderNo; e.Size = a.StreamSizes[si]; e.Crc = a.StreamCrcs[si];
					si++; inFolder++;
				}
				else
				{
					// An entry without a stream is a directory unless the empty-file vector marks
					// it as an empty file.
					e.IsDir = emptyDir == null || !emptyDir[emptyIdx];
					e.IsAnti = anti != null && anti[emptyIdx];
					emptyIdx++;
				}
				if (attribs != null && attribs[i].HasValue)
				{
					uint attr = attribs[i].Value;
					if (!e.HasStream && (attr & 0x10) != 0) e.IsDir = true;
					// With 0x8000 set, the upper 16 bits are read as a Unix mode and type 0xA000
					// marks a symbolic link. 0x400 is the Windows reparse-point bit.
					if (((attr & 0x8000) != 0 && (attr >> 16 & 0xF000) == 0xA000) || (attr & 0x400) != 0) e.IsLink = true;
				}
				// Only times between zero and DateTime.MaxValue's file time are converted; others
				// leave MTimeUtc unset.
				if (mtimes != null && mtimes[i].HasValue) { long t = mtimes[i].Value; if (t > 0 && t < DateTime.MaxValue.ToFileTimeUtc()) e.MTimeUtc = DateTime.FromFileTimeUtc(t); }
				a.Entries.Add(e);
			}
			// Every substream must belong to some entry, or the file list and stream list
			// disagree.
			if (si != a.StreamSizes.Count) throw Bad();
		}

		// ---------- 풀이 스트림 ----------

		/// <summary>묶음 갈래 index 를 풉니다 — 여러 갈래(솔리드)도 같은 방식으로 갈래를 따로 풀어 씀.</summary>
		public static Stream OpenFolder(Stream fs, SzArchive a, int index, string password)
		{
			var f = a.Folders[index];
			return CoderStream(fs, a, f, f.MainCoder(), password, 0);
		}

		private static Stream CoderStream(Stream fs, SzArchive a, SzFolder f, int ci, string password, int depth)
		{
			// The depth limit stops runaway recursion on deep coder chains.
			if (depth > 32) throw Bad();
			var c = f.Coders[ci];
			int first = 0;
			for (int i = 0; i < ci; i++) first += f.Coders[i].NumIn;
			var ins = new Stream[c.NumIn];
			var inSizes = new long[c.NumIn];
			for (int i = 0; i < c.NumIn; i++)
			{
				int src = first + i;
				// A bonded input is the decoded output of another coder, sized by that coder's
				// unpack size. Otherwise the input is a window over the archive file taken from
				// the folder's pack streams.
				var bond = f.Bonds.FirstOrDefault(x => x[0] == src);
				if (bond != null)
				{
					ins[i] = CoderStream(fs, a, f, bond[1], password, depth + 1);
					inSizes[i] = f.UnpackSizes[bond[1]];
				}
				else
				{
					int pk = Array.IndexOf(f.Packed, src);
					if (pk < 0 || f.FirstPack + pk >= a.PackSizes.Length) throw Bad();
					long at = a.PackPos[f.FirstPack + pk], len = a.PackSizes[f.FirstPack + pk]; // 목록 쪽이 파일 밖을 가리키는지 확인(조각 파일·고친 목록)
					// The second test catches overflow when at + len wraps past long.MaxValue.
					if (at + len > fs.Length || at + len < at) throw new InvalidDataException("7z 압축 자료가 파일 밖을 가리킵니다(잘렸거나 손상).");
					ins[i] = new SubStream(fs, at, len);
					inSizes[i] = len;
				}
			}
			long outSize = f.UnpackSizes[ci];
			// A zero-length output needs no decoder, so the inputs are released here.
			if (outSize == 0) { foreach (var s in ins) s.Dispose(); return new SzExact(new MemoryStream(new byte[0]), 0); }
			return new SzExact(Decoder(c, ins, inSizes, outSize, password), outSize);
		}

		private static Stream Decoder(SzCoder c, Stream[] ins, long[] inSizes, long outSize, string password)
		{
			switch (c.Id)
			{
				case IdCopy: return ins[0];
				case IdLzma:
				{
					// An LZMA-alone header is built: the properties byte, a dictionary size
					// rounded up to a power of two between 4 KiB and 1 GiB, then the 8-byte unpack
					// size. A dictionary of 2^27+15 becomes 2^28.
					if (c.Props.Length < 5) throw Bad();
					// 조각난 dict(예: 2^27+15)도 넉넉한 2^N 으로 올림 — 출력은 언팩 만큼만 쓰임
					var lz = new byte[13]; lz[0] = c.Props[0];
					uint d = 1u << 12;
					while (d < BitConverter.ToUInt32(c.Props, 1) && d < (1u << 30)) d <<= 1;
					Buffer.BlockCopy(BitConverter.GetBytes(d), 0, lz, 1, 4);
					Buffer.BlockCopy(BitConverter.GetBytes(outSize), 0, lz, 5, 8);
					return new LibFilterStream(ins[0], lz, null); // LZMA1 머리에 그 뒤 언팩 크기
				}
				case IdLzma2:
				{
					// Dictionary property values above 40 fall outside what LZMA2 defines.
					if (c.Props.Length < 1 || c.Props[0] > 40) throw Bad();
					// 가는 칸·갈래 크기에서 XZ 머리·바닥글을 만들어 씌움
					byte[] pre, post;
					XzWrap(c.Props[0], inSizes[0], outSize, out pre, out post);
					return new LibFilterStream(ins[0], pre, post);
				}
				case IdDeflate: return new DeflateStream(ins[0], CompressionMode.Decompress);
				case IdBzip2: return new LibFilterStream(ins[0], null, null);
				case IdAes: return SzAes.Open(ins[0], c.Props, password);
				case IdBcj: return new SzFilterStream(ins[0], new SzX86());
				case IdArm64: return new SzFilterStream(ins[0], new SzArm64());
				case IdArm: return new SzFilterStream(ins[0], new SzArm());
				case IdArmt: return new SzFilterStream(ins[0], new SzArmt());
				case IdDelta:
				{
					// The stored byte is distance minus one, and missing properties mean a
					// distance of 1.
					int dist = c.Props.Length == 0 ? 1 : c.Props[0] + 1;
					return new SzFilterStream(ins[0], new SzDelta(dist));
				}
				case IdBcj2: // 갈래 넷
				{
					if (ins.Length != 4) throw Bad(); // 7z 글은 늘 갈래 넷
					return new SzBcj2Stream(ins[0], ins[1], ins[2], ins[3], outSize);
				}
				case IdPpmd: return new SzPpmdStream(ins[0], c.Props, outSize); // PPMd
				default: throw new UnsupportedArchiveException("모르는 7z 압축 방식(" + c.Id + ")입니다.");
			}
		}

		/// <summary>LZMA2 풀이기(XZ 머리를 기대)에 씌울 XZ 흐름의 앞뒤를 만듦.</summary>
		private static void XzWrap(byte dictProp, long packed, long unpacked, out byte[] pre, out byte[] post)
		{
			var preM = new MemoryStream();
			// XZ stream header: magic, two zero flag bytes meaning no check, then the CRC32 of
			// those flag bytes.
			preM.Write(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0, 0, 0 }, 0, 8); // 머리
			preM.Write(BitConverter.GetBytes(Crc32.Update(0, new byte[] { 0, 0 }, 0, 2)), 0, 4); // 머리 마무리: 두 홑
			// Block header size byte 0x02 means (2+1)*4 = 12 bytes. It holds one filter, 0x21
			// (LZMA2), with one property byte, and the CRC completes those 12 bytes.
			var flags = new byte[] { 0x02, 0x00, 0x21, 0x01, 0, 0, 0, 0 };
			flags[4] = dictProp;
			preM.Write(flags, 0, 8);
			preM.Write(BitConverter.GetBytes(Crc32.Update(0, flags, 0, 8)), 0, 4); // 블록 머리 + 그 마무리
			pre = preM.ToArray();
			var postM = new MemoryStream();
			// Block data must end on a 4-byte boundary; packed 1001 gives 3 padding bytes.
			int pad = (int)((4 - packed % 4) % 4); // 압축 자료 바닥글 맞춤
			postM.Write(new byte[pad], 0, pad);
			// 색인: 블록 하나(머리 포함 크기·언팩 크기) + 적힌 마무리
			var idx = new MemoryStream();
			// The index holds one record whose unpadded size is the 12-byte block header plus
			// packed data, followed by the uncompressed size.
			idx.WriteByte(0x00); WriteVli(idx, 1); WriteVli(idx, 12 + packed); WriteVli(idx, unpacked);
			while (idx.Length % 4 != 0) idx.WriteByte(0x00);
			byte[] ix = idx.ToArray();
			postM.Write(ix, 0, ix.Length);
			postM.Write(BitConverter.GetBytes(Crc32.Update(0, ix, 0, ix.Length)), 0, 4);
			var foot = new byte[6];
			// The backward size is the index length including its CRC, divided by 4, minus one. An
			// 8-byte index gives 12/4 - 1 = 2.
			Buffer.BlockCopy(BitConverter.GetBytes((uint)((ix.Length + 4) / 4 - 1)), 0, foot, 0, 4);
			postM.Write(BitConverter.GetBytes(Crc32.Update(0, foot, 0, 6)), 0, 4);
			postM.Write(foot, 0, 6);
			postM.WriteByte(0x59); postM.WriteByte(0x5A); // 외곽 XZ 자리(YZ)
			post = postM.ToArray();
		}

		private static void WriteVli(Stream s, long v)
		{
			// XZ variable-length integers store seven bits per byte, lowest group first, with the
			// high bit meaning more follow; 300 becomes 0xAC 0x02.
			ulong u = unchecked((ulong)v);
			while (u >= 0x80) { s.WriteByte((byte)(u | 0x80)); u >>= 7; }
			s.WriteByte((byte)u);
		}

		internal static int ReadUpTo(Stream s, byte[] buf)
		{
			int t = 0;
			// Reads repeat until the buffer is full or Read returns zero, so a short count means
			// the stream ended.
			while (t < buf.Length) { int n = s.Read(buf, t, buf.Length - t); if (n <= 0) break; t += n; }
			return t;
		}
	}

	// ---------- 7z 헤더 늘쑥날쑥 읽기기 ----------
	internal sealed class SzBuf
	{
		/// <summary>
		/// A sub-buffer shares this array and only narrows the readable range.
		/// </summary>
		private readonly byte[] _b;
		private int _p;
		private readonly int _end;
		public SzBuf(byte[] b) : this(b, 0, b.Length) { }
		private SzBuf(byte[] b, int start, int end) { _b = b; _p = start; _end = end; }
		public int Left { get { return _end - _p; } }
		public byte Byte()
		{
			if (_p >= _end) throw SevenZip.Bad();
			return _b[_p++];
		}
		public ulong Number()
		{
			// The count of leading one bits in the first byte is the number of little-endian bytes
			// that follow, and its remaining low bits become the top bits. 0x81 0x23 decodes to
			// 0x123.
			byte first = Byte();
			byte mask = 0x80;
			ulong v = 0;
			for (int i = 0; i < 8; i++)
			{
				if ((first & mask) == 0) return v | (((ulong)(first & (mask - 1))) << (8 * i));
				v |= ((ulong)Byte()) << (8 * i);
				mask >>= 1;
			}
			return v;
		}
		public long Long()
		{
			ulong v = Number();
			// Values are capped below 2^61 so the cast to long can never turn negative.
			if (v > (1UL << 61) - 1) throw SevenZip.Bad(); // 음수로 바뀌는 큰 값 차단
			return (long)v;
		}
		/// <summary>헤더 안의 건수 — 남은 바이트보다 많을 수 없음(엉뚱한 건수로 큰 칸 만들기 차단).</summary>
		public int Count(int max = int.MaxValue)
		{
			ulong v = Number();
			// A count may not exceed max or the remaining bytes plus one, so a corrupt count
			// cannot trigger a huge allocation.
			if (v > (ulong)Math.Min(max, Math.Max(Left, 0) + 1)) throw SevenZip.Bad();
			return (int)v;
		}
		public uint UInt32()
		{
			if (Left < 4) throw SevenZip.Bad();
			uint u = BitConverter.ToUInt32(_b, _p); _p += 4; return u;
		}
		public ulong UInt64()
		{
			if (Left < 8) throw SevenZip.Bad();
			ulong u = BitConverter.ToUInt64(_b, _p); _p += 8; return u;
		}
		public byte[] Bytes(int n)
		{
			if (n < 0 || n > Left) throw SevenZip.Bad();
			var r = new byte[n];
			Buffer.BlockCopy(_b, _p, r, 0, n);
			_p += n;
			return r;
		}
		public void Skip(long n)
		{
			if (n < 0 || n > Left) throw SevenZip.Bad();
			_p += (int)n;
		}
		public SzBuf Sub(long n)
		{
			if (n < 0 || n > Left) throw SevenZip.Bad();
			// The parent skips all n bytes however much the child reads, so misread properties
			// cannot shift later parsing.
			var r = new SzBuf(_b, _p, _p + (int)n);
			_p += (int)n;
			return r;
		}
	}
}
