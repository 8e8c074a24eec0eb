using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>Whether a start without arguments first offers to install.</summary>
    public static class InstallPolicy
    {
        /// <summary>
        /// Asks only when this copy is not the installed one and no installed copy exists yet.
        /// Paths are compared without case, as Windows does.
        /// </summary>
        public static bool ShouldAsk(string exe, string installDir, string installedExeName, bool installedExists)
        {
            if (installedExists) return false;
            string installed = Path.Combine(installDir, installedExeName);
            try { exe = Path.GetFullPath(exe); installed = Path.GetFullPath(installed); }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            return !string.Equals(exe, installed, StringComparison.OrdinalIgnoreCase);
        }
    }
}
