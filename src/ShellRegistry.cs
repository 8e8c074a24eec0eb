/*
 * Writes and removes the per-user registry entries that add this program to Explorer, and performs
 * the copy-to-folder install and its removal. For every extension in Exts, Register builds a
 * cascading context-menu verb with four subcommands that call --x. It also adds a ProgId and an
 * Applications entry that call --open, and publishes Capabilities under AppKey. Unregister walks
 * the same lists, deleting those keys and values and pruning parents left empty. Install copies
 * the exe into InstallDir, records an uninstall entry, registers the copy and makes a Start menu
 * shortcut; Uninstall undoes each step and schedules removal of the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace GaltaLia
{
    // Explorer context menu for the known archive formats, HKCU
    // only — nothing is written outside the user hive and nothing
    // needs elevation.
    //
    // Formats are offered through "Open with" and Default Apps,
    // never claimed as the default handler.
    public static class ShellRegistry
    {
        /// <summary>
        /// Verb is used both as the context-menu key name and as the install folder name under
        /// Programs.
        /// </summary>
        const string Verb = "GaltaLia";
        const string ProgId = "GaltaLia.Archive";
        /// <summary>
        /// Registry path under HKCU. Unregister deletes only its Capabilities subkey and prunes
        /// empty parents; Uninstall deletes the whole key.
        /// </summary>
        const string AppKey = @"Software\Elvotia\Bottari";
        const string ExeName = "GaltaLia.exe";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaltaLia";

        /// <summary>
        /// Register and Unregister both build every per-extension entry from this one array, so
        /// adding an extension here covers the menu, Open with and Default Apps at once.
        /// </summary>
        public static readonly string[] Exts = {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz", ".tbz2",
            ".xz", ".txz", ".zst", ".tzst", ".lzma", ".iso", ".cab", ".lzh", ".lha",
            ".cpio", ".alz", ".egg"
        };

        // Tells Explorer that associations changed so the menu
        // shows up at once.
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr a, IntPtr b);

        /// <summary>
        /// Quotes only the exe path; args are appended as given and already carry their own quoted
        /// %1. Example: exe C:\A B\x.exe with --open "%1" gives "C:\A B\x.exe" --open "%1".
        /// </summary>
        static string Cmd(string exe, string args) { return "\"" + exe + "\" " + args; }

        public static void Register(string exe)
        {
            using (var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                foreach (var ext in Exts)
                {
                    // An empty SubCommands value makes the verb a cascading menu whose items come
                    // from its own shell subkey, filled by Sub. The numeric key prefixes keep the
                    // four items in a fixed order.
                    using (var verb = root.CreateSubKey(
                        @"SystemFileAssociations\" + ext + @"\shell\" + Verb))
                    {
                        verb.SetValue("MUIVerb", "보따리로 풀기");
                        verb.SetValue("Icon", "\"" + exe + "\",0");
                        verb.SetValue("SubCommands", "");
                        Sub(verb, "1smart", "알아서 풀기", Cmd(exe, @"--x smart ""%1"""));
                        Sub(verb, "2folder", "압축 이름 폴더에 풀기", Cmd(exe, @"--x folder ""%1"""));
                        Sub(verb, "3here", "여기에 풀기", Cmd(exe, @"--x here ""%1"""));
                        Sub(verb, "4pick", "다른 곳에 풀기…", Cmd(exe, @"--x pick ""%1"""));
                    }
                    // Adds the ProgId as an Open with candidate with an empty value. The value
                    // kind is None on .NET and Binary when the Mono runtime type is present.
                    using (var cand = root.CreateSubKey(ext + @"\OpenWithProgids"))
                        cand.SetValue(ProgId, new byte[0], Type.GetType("Mono.Runtime") == null ? RegistryValueKind.None : RegistryValueKind.Binary);
                }

                // OpenWithProgids and the Capabilities FileAssociations both point to this ProgId;
                // its open command launches the --open dialog.
                using (var pid = root.CreateSubKey(ProgId))
                {
                    pid.SetValue("", "압축 파일(보따리)");
                    using (var icon = pid.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", "\"" + exe + "\",0");
                    using (var open = pid.CreateSubKey(@"shell\open\command"))
                        open.SetValue("", Cmd(exe, @"--open ""%1"""));
                }
                // The Applications entry, keyed by the exe file name, lists every extension as
                // supported and uses the same --open command.
                using (var app = root.CreateSubKey(@"Applications\" + ExeName))
                {
                    app.SetValue("FriendlyAppName", "garnemex 보따리");
                    using (var open = app.CreateSubKey(@"shell\open\command"))
                        open.SetValue("", Cmd(exe, @"--open ""%1"""));
                    using (var supp = app.CreateSubKey("SupportedTypes"))
                        foreach (var ext in Exts) supp.SetValue(ext, "");
                }
                // Capabilities, together with the RegisteredApplications value that points at it,
                // let the program appear in Default Apps.
                using (var caps = Registry.CurrentUser.CreateSubKey(AppKey + @"\Capabilities"))
                {
                    caps.SetValue("ApplicationName", "garnemex 보따리");
                    caps.SetValue("ApplicationDescription", "광고 없는 압축 풀기 프로그램");
                    using (var fa = caps.CreateSubKey("FileAssociations"))
                        foreach (var ext in Exts) fa.SetValue(ext, ProgId);
                }
                using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                    reg.SetValue("garnemex 보따리", AppKey + @"\Capabilities");
            }
            // Runs once, after all keys are written and closed.
            Notify();
        }

        /// <summary>
        /// Creates shell\key under the parent verb, with the menu text and the command as the
        /// default value of its command subkey. Existing keys are reused and their values
        /// overwritten.
        /// </summary>
        static void Sub(RegistryKey parent, string key, string text, string command)
        {
            using (var sub = parent.CreateSubKey(@"shell\" + key))
            {
                sub.SetValue("MUIVerb", text);
                using (var cmd = sub.CreateSubKey("command"))
                    cmd.SetValue("", command);
            }
        }

        public static void Unregister()
        {
            using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                // With no Software\Classes key the method returns here and skips the
                // RegisteredApplications, Capabilities and Notify steps below.
                if (root == null) return;
                foreach (var ext in Exts)
                {
                    // Passing false means a missing key is skipped rather than an error, so
                    // repeated calls don't throw.
                    root.DeleteSubKeyTree(@"SystemFileAssociations\" + ext + @"\shell\" + Verb, false);
                    using (var cand = root.OpenSubKey(ext + @"\OpenWithProgids", true))
                        if (cand != null) cand.DeleteValue(ProgId, false);
                    // Never left behind: a per-user empty OpenWithProgids key after --unregister.
                    DeleteIfEmpty(root, ext + @"\OpenWithProgids");
                    // Pruning runs child before parent: once OpenWithProgids is gone the extension
                    // key may be empty too. A key that still holds a default value or other
                    // ProgIds stays.
                    DeleteIfEmpty(root, ext);
                    DeleteIfEmpty(root, @"SystemFileAssociations\" + ext + @"\shell");
                    DeleteIfEmpty(root, @"SystemFileAssociations\" + ext);
                }
                // The ProgId and Applications trees are removed whole, with everything beneath
                // them.
                root.DeleteSubKeyTree(ProgId, false);
                root.DeleteSubKeyTree(@"Applications\" + ExeName, false);
            }
            using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
            {
                if (reg != null) reg.DeleteValue("garnemex 보따리", false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(AppKey + @"\Capabilities", false);
            // Remove the Elvotia\Bottari keys only when they are empty,
            // so nothing else under Elvotia is dropped.
            using (var soft = Registry.CurrentUser.OpenSubKey(@"Software", true))
            {
                if (soft != null)
                {
                    DeleteIfEmpty(soft, @"Elvotia\Bottari");
                    DeleteIfEmpty(soft, "Elvotia");
                }
                // Notify is called even when the Software key could not be opened.
                Notify();
            }
        }

        // Deletes a key only when it holds no values and no subkeys.
        static void DeleteIfEmpty(RegistryKey root, string path)
        {
            // The key is opened read-only and closed before the delete; a missing key returns
            // early.
            using (var k = root.OpenSubKey(path))
                if (k == null || k.ValueCount > 0 || k.SubKeyCount > 0) return;
            // Passing false suppresses the error if the key disappeared in between.
            root.DeleteSubKey(path, false);
        }

        // True when the context-menu verb is present.
        public static bool IsRegistered()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\SystemFileAssociations\.zip\shell\" + Verb + @"\shell\1smart\command"))
                return k != null;
        }

        static void Notify() { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }

        // The exe is copied into a per-user folder under LOCALAPPDATA
        // before registering, so the handler never points at a copy
        // in Downloads; no elevation is needed.
        public static string InstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", Verb);

        /// <summary>
        /// Full path of the installed copy. Install returns it, and GuiMain checks whether it
        /// exists.
        /// </summary>
        public static string InstalledExe => Path.Combine(InstallDir, ExeName);
        public static string InstalledExeName => ExeName;

        public static string Install(string selfExe)
        {
            Directory.CreateDirectory(InstallDir);
            string dest = InstalledExe;
            // The copy is skipped when already running from the destination, using a
            // case-insensitive comparison after full-path normalisation; otherwise any existing
            // copy is overwritten.
            if (!string.Equals(Path.GetFullPath(selfExe), dest,
                StringComparison.OrdinalIgnoreCase))
                File.Copy(selfExe, dest, true);

            // Uninstall entry in the per-user apps list; its UninstallString runs the installed
            // copy with --uninstall.
            using (var uninst = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                uninst.SetValue("DisplayName", "garnemex 보따리");
                uninst.SetValue("DisplayVersion", AppInfo.Version);
                uninst.SetValue("Publisher", "garnemex");
                uninst.SetValue("DisplayIcon", "\"" + dest + "\",0");
                uninst.SetValue("InstallLocation", InstallDir);
                uninst.SetValue("UninstallString", Cmd(dest, "--uninstall"));
                uninst.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninst.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is recorded in KB, truncated: a 1,500,000-byte exe records 1464.
                uninst.SetValue("EstimatedSize", (int)(new FileInfo(dest).Length / 1024),
                    RegistryValueKind.DWord);
            }
            // Registers the copy rather than selfExe, so every menu command points into
            // InstallDir.
            Register(dest);
            // Errors from copying, the registry or the shortcut propagate to the caller, and keys
            // already written stay in place.
            MakeShortcut(StartMenuLink, dest);
            return dest;
        }

        // The folder can't be removed while our exe is still running
        // from it, so a detached cmd waits a moment and then removes it.
        public static void Uninstall()
        {
            Unregister();
            // If deleting the shortcut throws an IOException, the shortcut is left in place.
            try { if (File.Exists(StartMenuLink)) File.Delete(StartMenuLink); }
            catch (IOException) {}
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            string dir = InstallDir;
            if (Directory.Exists(dir))
            {
                string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                // Three pings to the loopback address give a pause of about two seconds before rd
                // /s /q quietly deletes the folder. The process is started and not waited for.
                var psi = new ProcessStartInfo(cmd,
                    "/c ping 127.0.0.1 -n 3 >nul & rd /s /q \"" + dir + "\"") {
                    CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Environment.SystemDirectory
                };
                Process.Start(psi);
            }
        }

        /// <summary>
        /// Shortcut in the current user's Start menu Programs folder.
        /// </summary>
        static string StartMenuLink =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                         "garnemex 보따리.lnk");

        // Late-bound so the compiler needs no COM interop assembly.
        static void MakeShortcut(string link, string target)
        {
            // The WScript.Shell COM object creates the shortcut object; Save writes the .lnk file
            // at link.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath",
                BindingFlags.SetProperty, null, lnk, new object[] { target });
            lt.InvokeMember("Description",
                BindingFlags.SetProperty, null, lnk, new object[] { "광고 없는 압축 풀기" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }
    }
}
