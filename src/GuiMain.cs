/*
 * Routes a launch to a window or to the command-line tool based on the first argument. The --x and
 * --open branches settle on a list of existing files, an ExtractMode and an optional base folder,
 * then run a ProgressForm with them. The install, register and uninstall branches call
 * ShellRegistry directly. Unknown first arguments go to Cli.Run, whose return value becomes the
 * exit code. Otherwise the exit code is 0 on success or a dismissed dialog, 2 for missing
 * arguments, missing files or any exception, and 3 when the folder picker is cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GaltaLia
{
    // Entry point in both worlds. Launched without arguments it
    // shows the main window (offering to install first); --open
    // shows the archive picker; --x is the context-menu entry that
    // unpacks at once. Relative paths are resolved against the
    // starting folder before the working directory flips.
    internal static class GuiMain
    {
        /// <summary>
        /// Called with -1 to attach to the parent process's console, so CLI output reaches the
        /// terminal that started this windowed program; the result is ignored.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args)
        {
            // Saved before the switch below; every path argument is resolved against it, and the
            // default branch restores it for the CLI.
            string startDir = Environment.CurrentDirectory;
            // An IOException or ArgumentException here is swallowed and startup continues in the
            // original folder.
            try { Environment.CurrentDirectory = Environment.SystemDirectory; }
            catch (IOException) { } catch (ArgumentException) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any exception escaping the branches below, including one from Cli.Run, ends in a
            // warning box and exit code 2.
            try
            {
                if (args.Length == 0)
                {
                    // InstallPolicy.ShouldAsk receives the running executable path, the install
                    // folder, the installed file name and whether that file already exists, and
                    // decides whether the install offer appears.
                    if (InstallPolicy.ShouldAsk(
                        Application.ExecutablePath,
                        ShellRegistry.InstallDir, ShellRegistry.InstalledExeName,
                        File.Exists(ShellRegistry.InstalledExe)))
                    {
                        bool install;
                        using (var ask = new InstallAskForm())
                        {
                            ask.ShowDialog();
                            // Read after ShowDialog returns but before the using block disposes
                            // the form.
                            install = ask.Install;
                        }
                        if (install)
                        {
                            string installed;
                            try
                            {
                                installed = ShellRegistry.Install(
                                    Application.ExecutablePath);
                            }
                            catch (Exception ex)
                            {
                                // If copying or registering throws, the message is shown and the
                                // main window runs from the current executable instead, still
                                // returning 0.
                                MessageBox.Show(
                                    "설치하지 못했어요.\n\n" + ex.Message +
                                    "\n\n지금 이 파일로 열게요.",
                                    "garnemex 보따리", MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                                Application.Run(new MainForm());
                                return 0;
                            }
                            MessageBox.Show(
                                "설치했어요.\n\n압축 파일에서 오른쪽 클릭 → garnemex 보따리\n(Windows 11은 「더 많은 옵션 표시」 안에 있어요.)\n\n설치 위치: " +
                                    installed,
                                "garnemex 보따리");
                            try
                            {
                                // Starts the installed copy directly with the system folder as its
                                // working directory, then exits with 0. If starting it throws
                                // Win32Exception, control falls through to run the main window
                                // from this process.
                                System.Diagnostics.Process.Start(
                                    new System.Diagnostics.ProcessStartInfo(installed) {
                                        UseShellExecute = false,
                                        WorkingDirectory = Environment.SystemDirectory
                                    });
                                return 0;
                            }
                            catch (System.ComponentModel.Win32Exception) { }
                        }
                    }
                    Application.Run(new MainForm());
                    return 0;
                }
                switch (args[0])
                {
                    case "--x":
                        // Expects a mode word followed by at least one path, for example --x here
                        // a.zip b.7z; fewer than three arguments exits with 2.
                        if (args.Length < 3) return 2;
                        {
                            // Each path after the mode word is made absolute, and any path that is
                            // not an existing file is dropped without notice.
                            var files = args.Skip(2).Select(a => Abs(startDir, a))
                                .Where(File.Exists).ToArray();
                            string baseDir = null;
                            ExtractMode mode;
                            // In pick mode the destination folder is asked for first. Cancelling
                            // exits with 3; otherwise extraction uses Smart mode under the chosen
                            // folder.
                            if (args[1] == "pick")
                            {
                                using (var d = new FolderBrowserDialog {
                                    Description = "풀 곳을 고르세요",
                                    SelectedPath = Path.GetDirectoryName(
                                        Path.GetFullPath(files.FirstOrDefault() ?? "."))
                                })
                                {
                                    if (d.ShowDialog() != DialogResult.OK)
                                        return 3;
                                    baseDir = d.SelectedPath;
                                }
                                mode = ExtractMode.Smart;
                            }
                            else
                            {
                                // Any word other than here or folder, including smart or a typo,
                                // selects Smart mode.
                                mode = args[1] == "here" ? ExtractMode.Here
                                     : args[1] == "folder" ? ExtractMode.Folder
                                     : ExtractMode.Smart;
                            }
                            // This check comes after the picker, so in pick mode the folder is
                            // still asked for even when no listed file exists.
                            if (files.Length == 0) return 2;
                            Application.Run(new ProgressForm(files, mode, baseDir));
                            return 0;
                        }
                    case "--open":
                        if (args.Length < 2) return 2;
                        string arc = Abs(startDir, args[1]);
                        if (!File.Exists(arc)) return 2;
                        // Null when the OpenForm closes without a button choice; then nothing is
                        // extracted and the exit code is still 0.
                        ExtractMode? choice;
                        string into;
                        using (var open = new OpenForm(arc))
                        {
                            open.ShowDialog();
                            choice = open.Choice;
                            // PickedDir is set only by the other-place button and is null
                            // otherwise; either value is passed on to ProgressForm as the base
                            // folder.
                            into = open.PickedDir;
                        }
                        if (choice != null)
                            Application.Run(new ProgressForm(new[] { arc }, choice.Value, into));
                        return 0;
                    case "--shots":
                        // The first path is the output folder for the PNG renders; an optional
                        // second path supplies an archive for the OpenForm render.
                        string dir = Abs(startDir, args[1]);
                        string sampleZip = args.Length > 2 ? Abs(startDir, args[2]) : null;
                        Shots(dir, sampleZip);
                        return 0;
                    case "--register":
                        ShellRegistry.Register(Application.ExecutablePath);
                        return 0;
                    case "--unregister":
                        ShellRegistry.Unregister();
                        return 0;
                    case "--install":
                    {
                        string p = ShellRegistry.Install(Application.ExecutablePath);
                        // --quiet anywhere in the arguments suppresses the confirmation box.
                        // Exceptions from Install reach the outer catch.
                        if (!args.Contains("--quiet"))
                            MessageBox.Show(
                                "garnemex 보따리를 설치했어요.\n\n탐색기에서 압축 파일을 오른쪽 클릭하면 「보따리로 풀기」가 있어요.\n(Windows 11은 「더 많은 옵션 표시」 안에 있어요.)\n\n설치 위치: " + p,
                                "garnemex 보따리");
                        return 0;
                    }
                    case "--uninstall":
                        // The notice appears before Uninstall runs and only informs; it offers no
                        // way to cancel.
                        if (!args.Contains("--quiet"))
                            MessageBox.Show("garnemex 보따리를 지울게요. 탐색기 메뉴와 시작 메뉴 바로 가기도 함께 지워요.",
                                "garnemex 보따리");
                        ShellRegistry.Uninstall();
                        return 0;
                    default:
                        // Restores the starting folder so the command-line tool sees the caller's
                        // relative paths; on an IOException the system folder stays current.
                        try { Environment.CurrentDirectory = startDir; }
                        catch (IOException) { }
                        break;
                }

                AttachConsole(-1);
                // Console text written by Cli is encoded as UTF-8, so non-ASCII characters
                // survive.
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                return Cli.Run(args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "garnemex 보따리",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }
        }

        // Shell launches us with some folder as CWD; a relative
        // path like "..\photo.zip" is meaningless from there.
        static string Abs(string dir, string a)
        {
            // Example: starting folder C:\Users\me\Downloads and argument ..\photo.zip give
            // C:\Users\me\photo.zip. A malformed path comes back unchanged, which usually fails
            // the later File.Exists check.
            try { return Path.GetFullPath(Path.Combine(dir, a)); }
            catch (ArgumentException) { return a; }
            catch (NotSupportedException) { return a; }
            catch (IOException) { return a; }
        }

        // Screenshot renders of each window. Shown off-screen so
        // they never steal focus from the user.
        static void Shots(string dir, string sampleZip)
        {
            Directory.CreateDirectory(dir);
            // Each pair holds the output file name without .png and a form built with sample data;
            // OpenForm is added only when a sample archive is given.
            var forms = new System.Collections.Generic.List<Tuple<string, Form>>
            {
                Tuple.Create("main", (Form)new MainForm()),
                Tuple.Create("password", (Form)new PasswordDialog("가족 사진.zip", true)),
                Tuple.Create("conflict", (Form)new ConflictDialog(@"C:\Users\예시\Downloads\가족 사진\2024 여름.jpg")),
                Tuple.Create("progress", (Form)ProgressForm.PreviewSample()),
            };
            if (sampleZip != null) forms.Add(Tuple.Create(
                "open", (Form)new OpenForm(sampleZip)));
            foreach (var pair in forms)
            {
                var f = pair.Item2;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(-30000, -30000);
                f.ShowInTaskbar = false;
                // Calls the non-public Control.CreateControl(bool) through reflection with true,
                // so the form and its children get handles without being shown.
                typeof(Control).GetMethod("CreateControl",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    null, new[] { typeof(bool) }, null).Invoke(f, new object[] { true });
                f.PerformLayout();
                // The bitmap covers the full window size, frame included, and is saved as name.png
                // in the target folder.
                using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(Path.Combine(dir, pair.Item1 + ".png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
                // Each form is disposed right after rendering; none is ever shown or run.
                f.Dispose();
            }
        }
    }
}
