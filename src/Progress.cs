/*
 * Plain data types for extraction: options going in, live progress counters, and the final result
 * lists.
 */
namespace GaltaLia
{
    public sealed class ExtractOptions
    {
        public ExtractMode Mode;
        public string DestRoot;
        public ConflictAction Conflict;
        public string Password;
        public int Threads;
        public bool TestOnly;            // 풀지 않고 검사만
        public bool ForceLibArchive;
        public bool NoTar;
        public bool Own7z;
        public bool OwnRar;
        public bool UsedStaging;
        /// <summary>
        /// Defaults to true; every other option starts at its type's default.
        /// </summary>
        public bool PropagateZone = true;
    }

    public sealed class ExtractProgress
    {
        public long Done;
        public long Total;
        public int Files;
        /// <summary>
        /// volatile so a reading thread sees the latest string written by another thread.
        /// </summary>
        public volatile string Current;
    }

    public sealed class ExtractResult
    {
        public string OutputPath;
        public string Engine;
        public int Files;
        public int Dirs;
        public int Skipped;
        public long Bytes;
        public System.Collections.Generic.List<string> Failed = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
    }
}
