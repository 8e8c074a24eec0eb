using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GaltaLia
{
    /// <summary>Windows' own libarchive (archiveint.dll).</summary>
    public static class LibArchive
    {
        internal const string Dll = "archiveint.dll";
        const CallingConvention Cc = CallingConvention.Cdecl;

        [DllImport(Dll, CallingConvention = Cc)] public static extern IntPtr archive_read_new();
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_free(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_support_format_all(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_support_format_raw(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_set_options(IntPtr a, string options);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_add_passphrase(IntPtr a, byte[] passphrase);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_next_header(IntPtr a, out IntPtr entry);
        [DllImport(Dll, CallingConvention = Cc)] public static extern IntPtr archive_read_data(IntPtr a, byte[] buffer, UIntPtr size);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_read_data_skip(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_format(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_filter_count(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] public static extern long archive_filter_bytes(IntPtr a, int n);
        [DllImport(Dll, CallingConvention = Cc)] public static extern uint archive_entry_filetype(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] public static extern long archive_entry_size(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] public static extern long archive_entry_mtime(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_entry_mtime_is_set(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] public static extern int archive_entry_is_encrypted(IntPtr e);

        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_error_string(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_format_name(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_entry_pathname(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_entry_pathname_w(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_entry_hardlink(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)] static extern IntPtr archive_entry_hardlink_w(IntPtr e);
        [DllImport(Dll, CallingConvention = Cc)]
        static extern int archive_read_open_filenames(IntPtr a, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] names, UIntPtr block);
        [DllImport(Dll, CallingConvention = Cc, CharSet = CharSet.Unicode)]
        static extern int archive_read_open_filename_w(IntPtr a, string name, UIntPtr block);
        [DllImport(Dll, CallingConvention = Cc)]
        static extern int archive_read_open_filenames_w(IntPtr a, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] names, UIntPtr block);

        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_bzip2(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_compress(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_gzip(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_lz4(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_lzip(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_lzma(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_xz(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_zstd(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_uu(IntPtr a);
        [DllImport(Dll, CallingConvention = Cc)] static extern int archive_read_support_filter_rpm(IntPtr a);

        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static bool? _available;
        static List<Func<IntPtr, int>> _safe;

        public static bool Available()
        {
            if (_available == null)
            {
                try { archive_read_free(archive_read_new()); _available = true; }
                catch (DllNotFoundException) { _available = false; }
                catch (EntryPointNotFoundException) { _available = false; }
            }
            return _available.Value;
        }

        /// <summary>
        /// The decompression filters libarchive runs itself. One whose library is missing answers
        /// ARCHIVE_WARN, as it would run an outside program, and is left off.
        /// </summary>
        public static void SupportSafeFilters(IntPtr arc)
        {
            if (_safe == null)
            {
                var all = new List<Func<IntPtr, int>> {
                    archive_read_support_filter_bzip2, archive_read_support_filter_compress, archive_read_support_filter_gzip,
                    archive_read_support_filter_lz4, archive_read_support_filter_lzip, archive_read_support_filter_lzma,
                    archive_read_support_filter_xz, archive_read_support_filter_zstd, archive_read_support_filter_uu,
                    archive_read_support_filter_rpm };
                var safe = new List<Func<IntPtr, int>>();
                IntPtr probe = archive_read_new();
                try
                {
                    foreach (var f in all)
                    {
                        try { if (f(probe) == 0) safe.Add(f); }
                        catch (EntryPointNotFoundException) { }
                    }
                }
                finally { archive_read_free(probe); }
                _safe = safe;
            }
            foreach (var f in _safe) f(arc);
        }

        /// <summary>Opens the files as one archive (the parts of a split set, in order).</summary>
        public static int OpenFiles(IntPtr arc, string[] paths, int blockSize)
        {
            var block = (UIntPtr)(uint)blockSize;
            if (Windows)
            {
                if (paths.Length == 1) return archive_read_open_filename_w(arc, paths[0], block);
                return archive_read_open_filenames_w(arc, Terminated(paths), block);
            }
            return archive_read_open_filenames(arc, Terminated(paths), block);
        }

        static string[] Terminated(string[] paths)
        {
            var list = new string[paths.Length + 1];
            Array.Copy(paths, list, paths.Length);
            return list;
        }

        /// <summary>
        /// archive_read_data into buffer at offset; tmp holds the bytes on the way when offset is
        /// not 0 (archive_read_data writes at the start of the array it is given).
        /// </summary>
        internal static long ReadData(IntPtr arc, byte[] buffer, int offset, int count, ref byte[] tmp)
        {
            byte[] into = offset == 0 ? buffer : (tmp == null || tmp.Length < count ? tmp = new byte[count] : tmp);
            long n = (long)archive_read_data(arc, into, (UIntPtr)(uint)count);
            if (n > 0 && into != buffer) Buffer.BlockCopy(into, 0, buffer, offset, (int)n);
            return n;
        }

        public static string Error(IntPtr arc)
        {
            return Narrow(archive_error_string(arc)) ?? "libarchive 가 까닭을 알리지 않은 오류";
        }

        public static string FormatName(IntPtr arc) { return Narrow(archive_format_name(arc)) ?? "?"; }

        /// <summary>The entry's name: its wide form, else its bytes one to a character.</summary>
        public static string EntryName(IntPtr entry)
        {
            return Wide(archive_entry_pathname_w(entry)) ?? Latin1(archive_entry_pathname(entry));
        }

        /// <summary>Null when libarchive could not turn the name into wide text.</summary>
        public static string EntryNameW(IntPtr entry) { return Wide(archive_entry_pathname_w(entry)); }

        public static string HardlinkName(IntPtr entry)
        {
            return Wide(archive_entry_hardlink_w(entry)) ?? Latin1(archive_entry_hardlink(entry));
        }

        static string Narrow(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return (Windows ? Encoding.Default : Encoding.UTF8).GetString(b);
        }

        static string Latin1(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            var sb = new StringBuilder();
            for (int i = 0; ; i++)
            {
                byte c = Marshal.ReadByte(p, i);
                if (c == 0) return sb.ToString();
                sb.Append((char)c);
            }
        }

        /// <summary>wchar_t is UTF-16 on Windows and UTF-32 elsewhere.</summary>
        static string Wide(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            if (Windows) return Marshal.PtrToStringUni(p);
            var sb = new StringBuilder();
            for (int i = 0; ; i += 4)
            {
                int c = Marshal.ReadInt32(p, i);
                if (c == 0) return sb.ToString();
                sb.Append(c >= 0 && c <= 0x10FFFF && (c < 0xD800 || c > 0xDFFF) ? char.ConvertFromUtf32(c) : "\uFFFD");
            }
        }
    }

    /// <summary>A data error while libarchive reads an entry; RunLib turns it into ThrowLib.</summary>
    public sealed class LibArchiveDataException : Exception
    {
        public LibArchiveDataException(string m) : base(m) { }
    }

    /// <summary>The current entry's data, moving the progress by the packed bytes libarchive read.</summary>
    public sealed class LibArchiveDataStream : ReadStream
    {
        readonly IntPtr _arc;
        readonly ExtractProgress _prog;
        readonly long _arcLen, _baseDone;
        byte[] _tmp;

        public LibArchiveDataStream(IntPtr arc, ExtractProgress prog, long arcLen, long baseDone)
        {
            _arc = arc; _prog = prog; _arcLen = arcLen; _baseDone = baseDone;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0) return 0;
            long n = LibArchive.ReadData(_arc, buffer, offset, count, ref _tmp);
            if (n < 0) throw new LibArchiveDataException(LibArchive.Error(_arc));
            if (_prog != null) _prog.Done = _baseDone + Math.Min(LibArchive.archive_filter_bytes(_arc, -1), _arcLen);
            return (int)n;
        }

    }

    /// <summary>
    /// Lets libarchive read a .NET stream through callbacks. The callbacks and the buffer stay
    /// alive with this object, which must outlive the archive handle.
    /// </summary>
    public sealed class LibStreamSource : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OpenCb(IntPtr a, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr ReadCb(IntPtr a, IntPtr data, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long SkipCb(IntPtr a, IntPtr data, long request);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CloseCb(IntPtr a, IntPtr data);

        [DllImport(LibArchive.Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int archive_read_open2(IntPtr a, IntPtr data, OpenCb open, ReadCb read, SkipCb skip, CloseCb close);

        readonly Stream _s;
        readonly byte[] _buf = new byte[64 * 1024];
        readonly GCHandle _pin;
        readonly ReadCb _read;
        readonly SkipCb _skip;
        readonly CloseCb _close;
        /// <summary>What the stream threw, kept since it cannot cross into libarchive.</summary>
        internal Exception Failure;

        public LibStreamSource(Stream s)
        {
            _s = s;
            _pin = GCHandle.Alloc(_buf, GCHandleType.Pinned);
            _read = Read;
            _skip = Skip;
            _close = (a, d) => 0;
        }

        public int Open(IntPtr arc) { return archive_read_open2(arc, IntPtr.Zero, null, _read, _skip, _close); }

        IntPtr Read(IntPtr a, IntPtr data, out IntPtr buffer)
        {
            buffer = _pin.AddrOfPinnedObject();
            try { return (IntPtr)_s.Read(_buf, 0, _buf.Length); }
            catch (Exception e) { Failure = e; return (IntPtr)(-1); }
        }

        long Skip(IntPtr a, IntPtr data, long request)
        {
            try
            {
                if (_s.CanSeek)
                {
                    long n = Math.Min(request, _s.Length - _s.Position);
                    _s.Position += n;
                    return n;
                }
                long done = 0;
                while (done < request)
                {
                    int r = _s.Read(_buf, 0, (int)Math.Min(_buf.Length, request - done));
                    if (r <= 0) break;
                    done += r;
                }
                return done;
            }
            catch (Exception e) { Failure = e; return -1; }
        }

        public void Dispose()
        {
            _s.Dispose();
            if (_pin.IsAllocated) _pin.Free();
        }
    }

    /// <summary>
    /// Decompresses one stream (bzip2, LZMA alone, XZ) through libarchive's raw format; prefix and
    /// suffix are put around the packed bytes (a header or footer the packed data lacks).
    /// </summary>
    public sealed class LibFilterStream : ReadStream
    {
        IntPtr _arc;
        readonly LibStreamSource _src;
        byte[] _tmp;

        public LibFilterStream(Stream packed, byte[] prefix, byte[] suffix)
        {
            _src = new LibStreamSource(new Joined(prefix, packed, suffix));
            _arc = LibArchive.archive_read_new();
            LibArchive.SupportSafeFilters(_arc);
            LibArchive.archive_read_support_format_raw(_arc);
            if (_src.Open(_arc) != 0 || LibArchive.archive_read_next_header(_arc, out _) != 0)
                Fail();
            // Only "none" as the filter: libarchive did not know the packed data.
            if (LibArchive.archive_filter_count(_arc) <= 1)
            {
                Dispose();
                throw new InvalidDataException("압축 자료를 알아보지 못했습니다(손상).");
            }
        }

        void Fail()
        {
            string err = _src.Failure?.Message ?? LibArchive.Error(_arc);
            Dispose();
            throw new InvalidDataException("압축 자료를 풀지 못했습니다: " + err);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0) return 0;
            long n = LibArchive.ReadData(_arc, buffer, offset, count, ref _tmp);
            if (n < 0) Fail();
            return (int)n;
        }

        protected override void Dispose(bool disposing)
        {
            if (_arc != IntPtr.Zero) { LibArchive.archive_read_free(_arc); _arc = IntPtr.Zero; }
            if (disposing) _src.Dispose();
            base.Dispose(disposing);
        }


        /// <summary>prefix, then the packed stream, then suffix.</summary>
        sealed class Joined : ReadStream
        {
            readonly Stream[] _parts;
            int _i;
            public Joined(byte[] prefix, Stream packed, byte[] suffix)
            {
                _parts = new[] { new MemoryStream(prefix ?? new byte[0]), packed, new MemoryStream(suffix ?? new byte[0]) };
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                for (; _i < _parts.Length; _i++)
                {
                    int n = _parts[_i].Read(buffer, offset, count);
                    if (n > 0) return n;
                }
                return 0;
            }
            protected override void Dispose(bool disposing) { if (disposing) _parts[1].Dispose(); base.Dispose(disposing); }
        }
    }
}
