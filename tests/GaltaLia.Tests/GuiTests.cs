using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GaltaLia.Tests
{
    /// <summary>Issue 8: the windows and the shell jobs, under Xvfb.</summary>
    public class GuiTests
    {
        /// <summary>GaltaLia.exe as the Explorer menu starts it, with its own HOME (so its own registry).</summary>
        static (int code, string explorer) Exe(TempDir t, params string[] args)
        {
            // The exe is taken from the folder the tests run from.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GaltaLia.exe");
            // Each argument is wrapped in quotes, so names with spaces pass as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = t.Path };
            // HOME points into the test folder, so settings and registration written by the exe
            // stay there.
            psi.EnvironmentVariables["HOME"] = t["home"];
            // The folder the exe would show is read back from this file; the result is null when
            // nothing was shown.
            psi.EnvironmentVariables["EXPLORER_LOG"] = t["explorer.log"];
            using (var p = Process.Start(psi))
            {
                // Killed after 60 s, so a hung window fails the test instead of blocking the run.
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("GaltaLia.exe " + string.Join(" ", args)); }
                return (p.ExitCode, File.Exists(t["explorer.log"]) ? File.ReadAllText(t["explorer.log"]).Trim() : null);
            }
        }

        static void Zip(TempDir t, string name, params string[] files)
        {
            // Each entry's content is its own name, so a test can tell which file landed where.
            using (var z = new System.IO.Compression.ZipArchive(File.Create(t[name]), System.IO.Compression.ZipArchiveMode.Create))
                foreach (var f in files)
                    using (var w = new StreamWriter(z.CreateEntry(f).Open())) w.Write(f);
        }

        [Fact]
        public void ContextMenuExtractsInEachModeAndShowsTheFolder()
        {
            using (var t = new TempDir())
            {
                Zip(t, "two.zip", "a.txt", "b.txt");
                var (code, explorer) = Exe(t, "--x", "folder", "two.zip");
                Assert.Equal(0, code);
                Assert.Equal(t["two"], explorer);
                Assert.Equal("b.txt", File.ReadAllText(t["two/b.txt"]));
                Assert.Equal(0, Exe(t, "--x", "here", "two.zip").code);
                Assert.Equal("a.txt", File.ReadAllText(t["a.txt"]));
                // A missing archive exits 2, as it does on the command line.
                Assert.Equal(2, Exe(t, "--x", "smart", "missing.zip").code);
            }
        }

        /// <summary>
        /// Finds the first control of type T anywhere under root whose text matches exactly; it
        /// throws when none does.
        /// </summary>
        static T Find<T>(Control root, string text) where T : Control =>
            (T)Flatten(root).First(c => c is T && c.Text == text);

        /// <summary>
        /// Lists the root first, then its children depth-first, so ElementAt indexes follow the
        /// control tree.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Flatten(Control c) =>
            new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Flatten));

        [Fact]
        public void ConflictDialogButtonsGiveTheirChoice()
        {
            // Every action button must close with OK, report its action and carry the apply-to-all
            // check.
            foreach (var (button, want) in new[] { ("덮어쓰기", ConflictAction.Overwrite), ("건너뛰기", ConflictAction.Skip), ("이름 바꿔 풀기", ConflictAction.Rename) })
                using (var d = new ConflictDialog("/nowhere/a.txt"))
                {
                    d.Show();
                    Find<CheckBox>(d, "남은 것도 모두 이렇게").Checked = true;
                    Find<Button>(d, button).PerformClick();
                    Assert.Equal(DialogResult.OK, d.DialogResult);
                    Assert.Equal(want, d.Action);
                    Assert.True(d.ApplyAll);
                }
            // The cancel button's DialogResult is checked without showing the dialog.
            using (var d = new ConflictDialog("/nowhere/a.txt"))
                Assert.Equal(DialogResult.Cancel, Find<Button>(d, "그만두기").DialogResult);
            // With the flag set, the first label must begin with this message.
            using (var p = new PasswordDialog("x.zip", true))
                Assert.StartsWith("암호가 맞지 않아요", Flatten(p).OfType<Label>().First().Text);
        }

        [Fact]
        public void OpenFormListsAZipAndItsButtonsChoose()
        {
            using (var t = new TempDir())
            {
                Zip(t, "l.zip", "a.txt", "d/b.txt");
                using (var f = new OpenForm(t["l.zip"]))
                {
                    f.Show();
                    // The second label is the summary: format, file count and name encoding.
                    Assert.Contains("ZIP · 파일 2개", Flatten(f).OfType<Label>().ElementAt(1).Text);
                    Assert.Contains("이름 글자 UTF-8", Flatten(f).OfType<Label>().ElementAt(1).Text);
                    Assert.Equal(new[] { "a.txt", "d/b.txt" }, Flatten(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text));
                    Find<Button>(f, "압축 이름 폴더에").PerformClick();
                    Assert.Equal(ExtractMode.Folder, f.Choice);
                }
                File.WriteAllText(t["n.gz"], "not a zip");
                using (var f = new OpenForm(t["n.gz"]))
                {
                    f.Show();
                    // A format without a listing shows one notice row, and the buttons still
                    // choose a mode.
                    Assert.Equal("이 형식은 목록 미리 보기 없이 바로 풀어요.", Flatten(f).OfType<ListView>().Single().Items[0].Text);
                    Find<Button>(f, "여기에 풀기").PerformClick();
                    Assert.Equal(ExtractMode.Here, f.Choice);
                }
            }
        }

        [Fact]
        public void ProgressPreviewStaysOnScreenWhenShown()
        {
            using (var f = ProgressForm.PreviewSample())
            {
                f.Show();
                Application.DoEvents();
                Assert.True(f.Visible);
                Assert.Equal("가족 사진 2024.zip", Flatten(f).OfType<Label>().First().Text);
            }
        }

        [Fact]
        public void MainWindowKeepsItsChoicesAndTogglesTheMenu()
        {
            // The user's settings are saved here and restored in finally. Registration is put back
            // by the second click instead.
            var mode = Settings.DropMode;
            bool open = Settings.OpenFolder, registered = ShellRegistry.IsRegistered();
            try
            {
                using (var m = new MainForm())
                {
                    m.Show();
                    Find<RadioButton>(m, "압축 파일 옆에 바로 풀기").Checked = true;
                    Find<CheckBox>(m, "다 풀면 폴더 열기").Checked = !open;
                    var label = Flatten(m).OfType<Label>().Single(l => l.Text.StartsWith("메뉴에"));
                    string before = label.Text;
                    // One click toggles registration and the label; the second click must bring
                    // the label back.
                    Find<Button>(m, "탐색기 메뉴에 넣기/빼기").PerformClick();
                    Assert.NotEqual(before, label.Text);
                    Assert.Equal(!registered, ShellRegistry.IsRegistered());
                    Find<Button>(m, "탐색기 메뉴에 넣기/빼기").PerformClick();
                    Assert.Equal(before, label.Text);
                }
                // A fresh form reads the saved choices, so they persist past the first form.
                using (var again = new MainForm())
                {
                    Assert.True(Find<RadioButton>(again, "압축 파일 옆에 바로 풀기").Checked);
                    Assert.Equal(!open, Find<CheckBox>(again, "다 풀면 폴더 열기").Checked);
                }
            }
            finally { Settings.DropMode = mode; Settings.OpenFolder = open; }
        }

        [Fact]
        public void InstallCopiesAndRegistersThenUninstallRemovesAll()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GaltaLia.exe");
            // Mono has no COM: the Start-menu shortcut, the last step, cannot be made here.
            Assert.ThrowsAny<Exception>(() => ShellRegistry.Install(exe));
            // Install throws at its last step, but copying and registering are already done by
            // then.
            Assert.True(File.Exists(ShellRegistry.InstalledExe));
            Assert.True(ShellRegistry.IsRegistered());
            // Once installed, no install prompt is due.
            Assert.False(InstallPolicy.ShouldAsk(exe, ShellRegistry.InstallDir, ShellRegistry.InstalledExeName, true));
            ShellRegistry.Uninstall();
            Assert.False(ShellRegistry.IsRegistered());
            // The folder may be removed after Uninstall returns, so the loop waits up to 50 × 200
            // ms = 10 s.
            for (int i = 0; i < 50 && Directory.Exists(ShellRegistry.InstallDir); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists(ShellRegistry.InstallDir));
        }
    }
}
