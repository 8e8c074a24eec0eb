using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GaltaLia
{
    public sealed class VolumePart
    {
        public string Path;
        public long Length;
    }

    /// <summary>Finds the parts of split archives.</summary>
    public static class Volumes
    {
        static readonly Regex Numbered3 = new Regex(@"^(.*)\.(\d{3})$");
        static readonly Regex RarPart = new Regex(@"^(.*)\.part(\d+)\.rar$", RegexOptions.IgnoreCase);
        static readonly Regex EggVol = new Regex(@"^(.*)\.vol(\d+)\.egg$", RegexOptions.IgnoreCase);
        static readonly Regex AlzNext = new Regex(@"^(.*)\.([a-z])(\d{2})$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A numbered split set (x.zip.001…, x.7z.001…, x.partN.rar) from any of its parts, first
        /// part first; null when the path is no such part or the first part is missing. A lone
        /// x.part1.rar is an ordinary RAR.
        /// </summary>
        public static List<VolumePart> Numbered(string path)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
            var m = Numbered3.Match(name);
            if (m.Success) return Collect(dir, i => m.Groups[1].Value + "." + Num(i, 3), 1);
            m = RarPart.Match(name);
            if (m.Success)
            {
                int width = m.Groups[2].Value.Length;
                var parts = Collect(dir, i => m.Groups[1].Value + ".part" + Num(i, width) + ".rar", 2);
                if (parts != null || width == 1) return parts;
                // part01 and part001 are both written; the width of the opened part may be wider.
                return Collect(dir, i => m.Groups[1].Value + ".part" + Num(i, 1) + ".rar", 2);
            }
            return null;
        }

        static string Num(int i, int width) { return i.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0'); }

        /// <summary>Parts named by index from 1 while they exist; null when fewer than min.</summary>
        static List<VolumePart> Collect(string dir, Func<int, string> nameOf, int min)
        {
            var parts = new List<VolumePart>();
            for (int i = 1; ; i++)
            {
                var f = new FileInfo(Path.Combine(dir, nameOf(i)));
                if (!f.Exists) break;
                parts.Add(new VolumePart { Path = f.FullName, Length = f.Length });
            }
            return parts.Count >= min ? parts : null;
        }

        /// <summary>
        /// The name of the part after the last one found, when it may be missing: a set of one part,
        /// or a last part as long as the first (a splitter makes every part but the last full size).
        /// </summary>
        public static string MaybeMissingNext(List<VolumePart> parts)
        {
            if (parts == null || parts.Count == 0) return null;
            var last = parts[parts.Count - 1];
            if (parts.Count > 1 && last.Length != parts[0].Length) return null;
            string name = Path.GetFileName(last.Path);
            var m = Numbered3.Match(name);
            if (m.Success) return m.Groups[1].Value + "." + Num(int.Parse(m.Groups[2].Value) + 1, 3);
            m = RarPart.Match(name);
            if (m.Success) return m.Groups[1].Value + ".part" + Num(int.Parse(m.Groups[2].Value) + 1, m.Groups[2].Value.Length) + ".rar";
            return null;
        }

        /// <summary>The first volume of an ALZ (x.alz, x.a00, x.a01…) or EGG (x.vol1.egg…) set.</summary>
        public static string FirstVolume(string path)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
            var m = EggVol.Match(name);
            if (m.Success)
            {
                string first = Path.Combine(dir, m.Groups[1].Value + ".vol1.egg");
                return File.Exists(first) ? first : path;
            }
            m = AlzNext.Match(name);
            if (m.Success && !name.EndsWith(".alz", StringComparison.OrdinalIgnoreCase))
            {
                string first = Path.Combine(dir, m.Groups[1].Value + ".alz");
                return File.Exists(first) ? first : path;
            }
            return path;
        }

        /// <summary>Every part of the ALZ or EGG set that starts at path; null for a single file.</summary>
        public static List<VolumePart> Find(string path, string kind)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
            List<VolumePart> parts = null;
            if (kind == "EGG")
            {
                var m = EggVol.Match(name);
                if (m.Success) parts = Collect(dir, i => m.Groups[1].Value + ".vol" + i + ".egg", 2);
            }
            else if (kind == "ALZ" && name.EndsWith(".alz", StringComparison.OrdinalIgnoreCase))
            {
                string stem = name.Substring(0, name.Length - 4);
                // x.alz is part 1; then x.a00…x.a99, x.b00…
                parts = Collect(dir, i => i == 1 ? name : stem + "." + (char)('a' + (i - 2) / 100) + Num((i - 2) % 100, 2), 2);
            }
            return parts;
        }
    }

    /// <summary>One read-only, seekable stream over the parts of a split archive, in order.</summary>
    public sealed class VolumeStream : SeekableReadStream
    {
        readonly List<VolumePart> _parts;
        readonly long[] _starts;
        readonly FileStream[] _files;
        readonly long _length;

        public VolumeStream(List<VolumePart> parts)
        {
            _parts = parts;
            _starts = new long[parts.Count];
            _files = new FileStream[parts.Count];
            for (int i = 0; i < parts.Count; i++) { _starts[i] = _length; _length += parts[i].Length; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0 || Pos >= _length) return 0;
            int i = Array.BinarySearch(_starts, Pos);
            if (i < 0) i = ~i - 1;
            // Skip empty parts that share a start.
            while (i < _parts.Count - 1 && _starts[i + 1] <= Pos) i++;
            var f = _files[i] ??= new FileStream(_parts[i].Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
            long inPart = Pos - _starts[i];
            if (f.Position != inPart) f.Position = inPart;
            int n = f.Read(buffer, offset, (int)Math.Min(count, _parts[i].Length - inPart));
            if (n <= 0) throw new EndOfStreamException("나눈 압축의 조각이 적힌 크기보다 짧습니다: " + _parts[i].Path);
            Pos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var f in _files) f?.Dispose();
            base.Dispose(disposing);
        }

        public override long Length => _length;
    }

    /// <summary>
    /// A window [offset, offset+length) on a shared base stream. Each keeps its own position and
    /// seeks the base before every read, so several can be read in turn; the base is not closed.
    /// </summary>
    public sealed class SubStream : SeekableReadStream
    {
        readonly Stream _base;
        readonly long _offset, _length;

        public SubStream(Stream baseStream, long offset, long length)
        {
            _base = baseStream; _offset = offset; _length = length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = _length - Pos;
            if (left <= 0 || count <= 0) return 0;
            if (_base.Position != _offset + Pos) _base.Position = _offset + Pos;
            int n = _base.Read(buffer, offset, (int)Math.Min(count, left));
            Pos += n;
            return n;
        }

        public override long Length => _length;
    }
}
