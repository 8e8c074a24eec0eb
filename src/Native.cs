using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GaltaLia
{
    /// <summary>The few Windows file calls .NET Framework does not offer (kernel32).</summary>
    internal static class Native
    {
        const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
        const uint ShareAll = 7, CreateAlways = 2, OpenExisting = 3;
        const uint BackupSemantics = 0x02000000;
        const int ErrorFileNotFound = 2, ErrorPathNotFound = 3;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct FileInfoByHandle
        {
            public uint Attributes;
            public long Creation, Access, Write;   // FILETIME: 4-byte aligned, hence Pack = 4
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        struct FindData
        {
            public uint Attributes;
            public long Creation, Access, Write;   // FILETIME: 4-byte aligned, hence Pack = 4
            public uint SizeHigh, SizeLow, Reserved0, Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AltName;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(IntPtr h, byte[] buffer, int count, out int read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(IntPtr h, byte[] buffer, int count, out int written, IntPtr overlapped);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileTime(SafeFileHandle h, IntPtr creation, IntPtr access, ref long write);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateDirectoryW(string name, IntPtr security);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteFileW(string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(IntPtr h, out FileInfoByHandle info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstFileW(string name, out FindData data);
        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr h);

        static IOException Error(string path)
        {
            int e = Marshal.GetLastWin32Error();
            return new IOException(new System.ComponentModel.Win32Exception(e).Message + ": " + path);
        }

        static readonly IntPtr Invalid = new IntPtr(-1);

        /// <summary>The download mark (Zone.Identifier stream) of a file, or null when it has none.</summary>
        public static string ReadZone(string path)
        {
            IntPtr h = CreateFileW(PathGuard.Long(path) + ":Zone.Identifier", GenericRead, ShareAll, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (h == Invalid)
            {
                int e = Marshal.GetLastWin32Error();
                if (e == ErrorFileNotFound || e == ErrorPathNotFound) return null;
                throw new IOException(new System.ComponentModel.Win32Exception(e).Message + ": " + path);
            }
            try
            {
                var all = new MemoryStream();
                var buf = new byte[4096];
                for (;;)
                {
                    if (!ReadFile(h, buf, buf.Length, out int n, IntPtr.Zero)) throw Error(path);
                    if (n == 0) break;
                    all.Write(buf, 0, n);
                }
                return Encoding.Default.GetString(all.ToArray());
            }
            finally { CloseHandle(h); }
        }

        public static void WriteZone(string path, string text)
        {
            IntPtr h = CreateFileW(PathGuard.Long(path) + ":Zone.Identifier", GenericWrite, ShareAll, IntPtr.Zero, CreateAlways, 0, IntPtr.Zero);
            if (h == Invalid) throw Error(path);
            try
            {
                var b = Encoding.Default.GetBytes(text);
                if (!WriteFile(h, b, b.Length, out int n, IntPtr.Zero) || n != b.Length) throw Error(path);
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Sets the last-write time through the open handle, after its data is written.</summary>
        public static void SetWriteTime(FileStream fs, DateTime utc)
        {
            fs.Flush();
            long ft = utc.ToFileTimeUtc();
            if (!SetFileTime(fs.SafeFileHandle, IntPtr.Zero, IntPtr.Zero, ref ft)) throw Error(fs.Name);
        }

        /// <summary>Creates one folder whose parent exists; false if that failed.</summary>
        public static bool CreateDir(string longPath) { return CreateDirectoryW(longPath, IntPtr.Zero); }

        public static void DeleteName(string longPath)
        {
            if (!DeleteFileW(longPath)) throw Error(longPath);
        }

        public static int LinkCount(string path)
        {
            IntPtr h = CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
            if (h == Invalid) throw Error(path);
            try
            {
                if (!GetFileInformationByHandle(h, out var info)) throw Error(path);
                return (int)info.Links;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>True for a reparse point that stands for another name (junction, symlink).</summary>
        public static bool IsNameSurrogate(string longPath)
        {
            IntPtr h = FindFirstFileW(longPath, out var d);
            if (h == Invalid) return false;
            FindClose(h);
            return (d.Attributes & (uint)FileAttributes.ReparsePoint) != 0 && (d.Reserved0 & 0x20000000) != 0;
        }
    }
}
