/*
 * GuiUi answers the extractor's questions on a background task by running a modal dialog on the
 * owner form's UI thread through Invoke and handing back what the user picked. A password prompt
 * comes back as the typed text, or null when the dialog is dismissed. A name conflict comes back
 * as a ConflictAction plus an apply-to-all flag, and dismissing that dialog throws
 * OperationCanceledException so the whole run stops. PasswordDialog and ConflictDialog are the two
 * forms it shows, and warnings passed to Warn are dropped.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GaltaLia
{
    // GUI에서 사용자와 이야기하는 대화창(암호·겹침)은 여기에 딱 한 벌만 둔다.
    internal sealed class GuiUi : IExtractUi
    {
        /// <summary>
        /// Form whose thread runs both dialogs and which owns them, so they stay on top of it.
        /// </summary>
        private readonly Form _owner;
        public GuiUi(Form owner) { _owner = owner; }

        public string AskPassword(string archive, bool wrongBefore)
        {
            string pw = null;
            // Invoke blocks the calling thread until the lambda returns, so pw is already set by
            // the time the method returns.
            _owner.Invoke((Action)(() =>
            {
                using (var d = new PasswordDialog(Path.GetFileName(archive), wrongBefore))
                    if (d.ShowDialog(_owner) == DialogResult.OK) pw = d.Password;
            }));
            // Stays null when the dialog ends with anything but OK, including closing the window.
            return pw;
        }

        public ConflictAction AskConflict(string target, out bool applyAll)
        {
            // These starting values only satisfy definite assignment; the cancel path throws
            // before they are used.
            ConflictAction act = ConflictAction.Skip;
            bool all = false;
            bool cancel = false;
            _owner.Invoke((Action)(() =>
            {
                using (var d = new ConflictDialog(target))
                {
                    // Any result other than OK, whether the Cancel button or closing the window,
                    // counts as cancelling.
                    if (d.ShowDialog(_owner) != DialogResult.OK) { cancel = true; }
                    else { act = d.Action; all = d.ApplyAll; }
                }
            }));
            // 사용자가 창을 닫았다(예외적)면 이 파일만 건너뛰지 말고 작업을 거둔다.
            // 조용히 스킵으로 돌리면 창을 닫았다는 사용자의 의사(=취소)를 무시한 셈이 된다.
            if (cancel) throw new OperationCanceledException("겹치는 파일에서 그만뒀습니다.");
            // applyAll is assigned only here; the throw above is the one exit that need not assign
            // the out parameter.
            applyAll = all; return act;
        }

        // 경고는 Extractor.Run이 반환한 Warnings로 완료 보고서에 실리므로 여기선 둘 곳이 없다.
        public void Warn(string message) { }
    }

    internal sealed class PasswordDialog : Form
    {
        private readonly TextBox _box;
        /// <summary>
        /// Read after ShowDialog returns but inside the using block, while the text box still
        /// exists.
        /// </summary>
        public string Password { get { return _box.Text; } }

        public PasswordDialog(string name, bool wrong)
        {
            Theme.Apply(this);
            Text = "암호 입력 — 홍랑이 보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(420, 170);
            // A wrong earlier attempt adds a first line and switches the text to the accent
            // colour.
            var lbl = new Label { Text = (wrong ? "암호가 맞지 않아요. 다시 넣어 주세요.\n" : "") + "「" + name + "」에 걸린 암호를 넣어 주세요.",
                Location = new System.Drawing.Point(18, 16), Size = new System.Drawing.Size(384, 44), ForeColor = wrong ? Theme.Accent : Theme.Ink };
            _box = new TextBox { Location = new System.Drawing.Point(18, 66), Width = 384, UseSystemPasswordChar = true };
            var show = new CheckBox { Text = "암호 보이기", Location = new System.Drawing.Point(18, 98), AutoSize = true };
            // Ticking the box turns off masking and unticking turns it back on.
            show.CheckedChanged += (s, e) => _box.UseSystemPasswordChar = !show.Checked;
            var ok = Theme.Btn("풀기", true);
            var cancel = Theme.Btn("그만두기", false);
            // Buttons with a DialogResult close the modal form with that result without needing a
            // Click handler.
            ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
            ok.Location = new System.Drawing.Point(230, 124); cancel.Location = new System.Drawing.Point(320, 124);
            // Enter submits and Esc cancels.
            AcceptButton = ok; CancelButton = cancel;
            Controls.AddRange(new Control[] { lbl, _box, show, ok, cancel });
        }
    }

    internal sealed class ConflictDialog : Form
    {
        private readonly CheckBox _all;
        public bool ApplyAll { get { return _all.Checked; } }
        /// <summary>
        /// Stays Skip unless a button handler sets it; it is read only when the dialog returns OK.
        /// </summary>
        public ConflictAction Action = ConflictAction.Skip;

        public ConflictDialog(string target)
        {
            Theme.Apply(this);
            Text = "같은 이름이 있어요 — 홍랑이 보따리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(500, 190);

            string info = "";
            // 덮어쓸 대상을 모르는 채 고르면 소중한 파일도 확인 없이 날아간다.
            try
            {
                var fi = new FileInfo(target);
                // Shows the existing file's size and time, for example a 1536-byte file reads "1.5
                // KB · 2024-05-01 09:30".
                if (fi.Exists) info = "\n지금 있는 파일: " + Human(fi.Length) + " · " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
            }
            catch (IOException) { }
            var lbl = new Label { Text = "이미 같은 이름이 있어요.\n" + target + info, Location = new System.Drawing.Point(18, 14), Size = new System.Drawing.Size(464, 76), AutoEllipsis = true };
            _all = new CheckBox { Text = "남은 것도 모두 이렇게", Location = new System.Drawing.Point(18, 98), AutoSize = true };

            var over = Theme.Btn("덮어쓰기", false);
            var skip = Theme.Btn("건너뛰기", true);
            var rename = Theme.Btn("이름 바꿔 풀기", false);
            var quit = Theme.Btn("그만두기", false);
            // Setting DialogResult on a modal form closes it, and AskConflict then reads Action.
            over.Click += (s, e) => { Action = ConflictAction.Overwrite; DialogResult = DialogResult.OK; };
            skip.Click += (s, e) => { Action = ConflictAction.Skip; DialogResult = DialogResult.OK; };
            rename.Click += (s, e) => { Action = ConflictAction.Rename; DialogResult = DialogResult.OK; };
            quit.DialogResult = DialogResult.Cancel;

            var flow = new FlowLayoutPanel { Location = new System.Drawing.Point(14, 136), Size = new System.Drawing.Size(480, 44), FlowDirection = FlowDirection.LeftToRight };
            flow.Controls.AddRange(new Control[] { over, skip, rename, quit });
            // Enter picks Skip, the one choice that changes no file.
            AcceptButton = skip;
            CancelButton = quit;
            Controls.AddRange(new Control[] { lbl, _all, flow });
        }

        /// <summary>
        /// Picks the largest unit below its next threshold, e.g. 1536 gives "1.5 KB" and 1048576
        /// gives "1 MB"; the number uses the current culture's decimal mark.
        /// </summary>
        public static string Human(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1048576) return (b / 1024.0).ToString("0.#") + " KB";
            if (b < 1073741824) return (b / 1048576.0).ToString("0.#") + " MB";
            return (b / 1073741824.0).ToString("0.##") + " GB";
        }
    }
}
