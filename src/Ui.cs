/*
 * InstallAskForm asks whether to install and leaves the answer in its Install field for the caller
 * to read after it closes. MainForm is the main window, and its controls act straight away: the
 * mode radios and check boxes write to Settings on every change, and the menu button toggles the
 * Explorer entry through ShellRegistry. Files that are dropped or picked go to Start, which runs
 * them in a modal ProgressForm using the saved drop mode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GaltaLia
{
    internal sealed class InstallAskForm : Form
    {
        /// <summary>
        /// Stays false unless the install button is clicked, so closing the window by other means
        /// also means "don't install".
        /// </summary>
        public bool Install;

        public InstallAskForm()
        {
            Theme.Apply(this);
            Text = "홍랑이 보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);
            var lbl = new Label { Text = "홍랑이 보따리를 설치할까요?", Font = Theme.Big, ForeColor = Theme.Accent, Location = new Point(20, 18), AutoSize = true };
            var sub = new Label { Text = "설치하면 압축 파일에서 오른쪽 클릭으로 풀 수 있어요.\n관리자 권한은 필요 없고, 「앱 및 기능」에서 지울 수 있어요.", ForeColor = Theme.Muted, Location = new Point(22, 54), AutoSize = true };
            var ok = Theme.Btn("설치하기", true);
            ok.Location = new Point(20, 112);
            // Closes without setting DialogResult; the caller has to read Install.
            ok.Click += delegate { Install = true; Close(); };
            var no = Theme.Btn("설치하지 않고 쓰기", false);
            no.Location = new Point(130, 112);
            no.Click += delegate { Install = false; Close(); };
            Controls.AddRange(new Control[] { lbl, sub, ok, no });
            // Enter installs, and with no CancelButton set, Esc does nothing.
            AcceptButton = ok;
        }
    }

    internal sealed class MainForm : Form
    {
        private readonly Label _regState;

        public MainForm()
        {
            Theme.Apply(this);
            Text = "홍랑이 보따리";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(560, 444);
            // Both the form and the drop panel accept drops, so both get the same handlers below.
            AllowDrop = true;

            var lbl = new Label { Text = "홍랑이 보따리", Font = Theme.Big, ForeColor = Theme.Accent, Location = new Point(20, 16), AutoSize = true };
            var sub = new Label { Text = "광고 없는 압축 풀기 · 인터넷 연결 없음 · " + AppInfo.Version, ForeColor = Theme.Muted, Location = new Point(22, 46), AutoSize = true };

            var drop = new Panel { Location = new Point(20, 76), Size = new Size(520, 130), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
            var dropLbl = new Label
            {
                Text = "압축 파일을 여기에 끌어다 놓으세요\nZIP · 7Z · RAR · TAR · GZ · XZ · ZST · ISO · CAB 등",
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted
            };
            drop.Controls.Add(dropLbl);

            var choose = Theme.Btn("파일 고르기…", true);
            choose.Location = new Point(20, 216);
            choose.Click += delegate
            {
                // Prefixes each registered extension with "*" and joins them with ";" for the
                // dialog filter.
                string extList = string.Join(";", ShellRegistry.Exts.Select(x => "*" + x));
                using (var dlg = new OpenFileDialog { Multiselect = true, Title = "풀 압축 파일 고르기", Filter = "압축 파일|" + extList + "|모든 파일|*.*" })
                    if (dlg.ShowDialog(this) == DialogResult.OK) Start(dlg.FileNames);
            };

            var modeBox = new GroupBox { Text = "끌어다 놓거나 고르면", Location = new Point(20, 256), Size = new Size(250, 104) };
            // Each radio is checked from the saved mode, so a stored value matching none of them
            // leaves all three unchecked.
            var rSmart = new RadioButton { Text = "알아서 풀기(권장)", Location = new Point(12, 22), AutoSize = true, Checked = Settings.DropMode == ExtractMode.Smart };
            var rFolder = new RadioButton { Text = "압축 이름 폴더에 풀기", Location = new Point(12, 46), AutoSize = true, Checked = Settings.DropMode == ExtractMode.Folder };
            var rHere = new RadioButton { Text = "압축 파일 옆에 바로 풀기", Location = new Point(12, 70), AutoSize = true, Checked = Settings.DropMode == ExtractMode.Here };
            // CheckedChanged also fires on the radio being unchecked, so only the newly checked
            // one writes the setting.
            rSmart.CheckedChanged += (s, e) => { if (rSmart.Checked) Settings.DropMode = ExtractMode.Smart; };
            rFolder.CheckedChanged += (s, e) => { if (rFolder.Checked) Settings.DropMode = ExtractMode.Folder; };
            rHere.CheckedChanged += (s, e) => { if (rHere.Checked) Settings.DropMode = ExtractMode.Here; };
            modeBox.Controls.AddRange(new Control[] { rSmart, rFolder, rHere });

            var cOpen = new CheckBox { Text = "다 풀면 폴더 열기", Location = new Point(290, 266), AutoSize = true, Checked = Settings.OpenFolder };
            cOpen.CheckedChanged += (s, e) => Settings.OpenFolder = cOpen.Checked;
            var cZone = new CheckBox { Text = "인터넷에서 받은 압축이면 풀린\n파일에도 그 표시 붙이기(권장)", Location = new Point(290, 292), AutoSize = true, Checked = Settings.Zone };
            cZone.CheckedChanged += (s, e) => Settings.Zone = cZone.Checked;

            var reg = Theme.Btn("탐색기 메뉴에 넣기/빼기", false);
            reg.Location = new Point(20, 374);
            _regState = new Label { Location = new Point(210, 380), AutoSize = true, ForeColor = Theme.Muted };
            reg.Click += (s, e) =>
            {
                try
                {
                    // Decides the direction from the current registry state and registers this
                    // executable's path.
                    if (ShellRegistry.IsRegistered()) ShellRegistry.Unregister();
                    else ShellRegistry.Register(Application.ExecutablePath);
                }
                catch (Exception ex)
                {
                    // On failure the message is shown, and ShowReg below still displays the real
                    // state.
                    MessageBox.Show(this, ex.Message, Text);
                }
                ShowReg();
            };

            var defaults = new LinkLabel { Text = "압축 파일을 두 번 클릭하면 보따리로 열리게 하기(Windows 기본 앱 설정)", Location = new Point(20, 412), AutoSize = true, LinkColor = Theme.Accent };
            defaults.LinkClicked += (s, e) =>
            {
                // Opens the Windows default-apps settings page through its URI, and a failure to
                // start is ignored.
                try { Process.Start("ms-settings:defaultapps"); }
                catch (Win32Exception) { }
            };
            Controls.AddRange(new Control[] { lbl, sub, drop, choose, modeBox, cOpen, cZone, reg, _regState, defaults });

            // Offers Copy only for file drops and refuses anything else.
            DragEventHandler enter = (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            DragEventHandler dropped = (s, e) =>
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Filtering by File.Exists drops folders and vanished paths, and Start ignores an
                // empty result.
                if (files != null) Start(files.Where(File.Exists).ToArray());
            };
            DragEnter += enter; DragDrop += dropped;
            // The panel covers part of the form and gets its own drag events, so it needs the
            // handlers too.
            drop.DragEnter += enter; drop.DragDrop += dropped;
            ShowReg();
        }

        private void ShowReg()
        {
            _regState.Text = ShellRegistry.IsRegistered() ? "메뉴에 들어 있어요" : "메뉴에 없어요";
        }

        private void Start(string[] files)
        {
            if (files.Length == 0) return;
            // A null destination root is passed, and ShowDialog blocks until the progress form
            // closes itself in Done.
            using (var pf = new ProgressForm(files, Settings.DropMode, null)) pf.ShowDialog(this);
        }
    }
}
