/*
 * Builds a modal dialog that describes one archive and lets the user pick how to extract it. The
 * constructor does all the work: it tries ZipReader.TryOpen, fills a summary line and a two-column
 * list when that succeeds or shows only the packed size otherwise, and wires four buttons. Callers
 * read Choice and PickedDir after ShowDialog returns; GuiMain passes both to ProgressForm.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GaltaLia
{
    // The archive's table of contents — count and total size up
    // front, then the first files, so the user can see what they're
    // about to unpack before committing. Only ZIP gets a listing;
    // other formats go straight to extraction.
    internal sealed class OpenForm : Form
    {
        /// <summary>
        /// Stays null unless a button ends the dialog. Closing the window leaves it null, and the
        /// caller then extracts nothing.
        /// </summary>
        public ExtractMode? Choice;
        /// <summary>
        /// Set only by the other-place button, together with Choice set to Smart; it stays null for
        /// the other three buttons.
        /// </summary>
        public string PickedDir;

        public OpenForm(string archive)
        {
            Theme.Apply(this);
            Text = Path.GetFileName(archive) + " — garnemex 보따리";
            ClientSize = new System.Drawing.Size(620, 440);
            MinimumSize = new System.Drawing.Size(520, 360);

            var title = new Label {
                Text = Path.GetFileName(archive), Font = Theme.Bold,
                Location = new System.Drawing.Point(16, 12),
                Size = new System.Drawing.Size(588, 24),
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            var meta = new Label {
                Location = new System.Drawing.Point(16, 38),
                Size = new System.Drawing.Size(588, 22),
                ForeColor = Theme.Muted,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            var list = new ListView {
                View = View.Details, Location = new System.Drawing.Point(16, 66),
                Size = new System.Drawing.Size(588, 300), FullRowSelect = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle
            };
            list.Columns.Add("이름", 420);
            list.Columns.Add("크기", 120, HorizontalAlignment.Right);

            // The compressed size comes from the file on disk and is shown in both branches below.
            long packed = new FileInfo(archive).Length;
            ZipArchiveInfo zi = null;
            // Both a null result and an InvalidDataException lead to the no-listing branch.
            try { zi = ZipReader.TryOpen(archive, false, null); }
            catch (InvalidDataException) {}
            if (zi != null)
            {
                // The uncompressed total is summed by Extractor.SatSum over every entry,
                // directories included; the file count leaves directories out.
                long total = Extractor.SatSum(zi.Entries.Select(e => e.Size));
                int files = zi.Entries.Count(e => !e.IsDirectory);
                // The summary joins the format, file count, unpacked size and packed size, an
                // encrypted note when any entry is encrypted, and the detected name encoding.
                meta.Text = "ZIP · " + "파일 " + files + "개" + " · " + "풀면 " +
                    ConflictDialog.Human(total) + " · " + "압축 " +
                    ConflictDialog.Human(packed) +
                    (zi.Entries.Any(e => e.Encrypted) ? " · " + "암호 있음" : "") +
                    " · " + "이름 글자 " + zi.NameEncodingName;
                list.BeginUpdate();
                // Rows are capped at 5000 and added inside BeginUpdate/EndUpdate. For example,
                // 5200 entries show 5000 rows plus one row counting the remaining 200. Directory
                // rows leave the size column empty.
                foreach (var e in zi.Entries.Take(5000))
                    list.Items.Add(new ListViewItem(new[] {
                        e.Name, e.IsDirectory ? "" : ConflictDialog.Human(e.Size) }));
                if (zi.Entries.Count > 5000) list.Items.Add(
                    "… " + (zi.Entries.Count - 5000) + "개 더"
                    );
                list.EndUpdate();
            }
            else
            {
                meta.Text = "압축 " + ConflictDialog.Human(packed) + " · " + "들어 있는 목록은 풀면서 확인해요";
                list.Items.Add("이 형식은 목록 미리 보기 없이 바로 풀어요.");
            }

            var smart = Theme.Btn("알아서 풀기", accent: true);
            var folder = Theme.Btn("압축 이름 폴더에", accent: false);
            var here = Theme.Btn("여기에 풀기", accent: false);
            var pick = Theme.Btn("다른 곳에…", accent: false);
            // Setting DialogResult on a modal form closes it, so each click both records the mode
            // and ends ShowDialog.
            smart.Click += (s, e) => { Choice = ExtractMode.Smart; DialogResult = DialogResult.OK; };
            folder.Click += (s, e) => { Choice = ExtractMode.Folder; DialogResult = DialogResult.OK; };
            here.Click += (s, e) => { Choice = ExtractMode.Here; DialogResult = DialogResult.OK; };
            pick.Click += (s, e) => {
                using (var d = new FolderBrowserDialog {
                    Description = "풀 곳을 고르세요",
                    SelectedPath = Path.GetDirectoryName(archive)
                }) {
                    // Cancelling the folder picker leaves Choice untouched and keeps this dialog
                    // open.
                    if (d.ShowDialog(this) == DialogResult.OK) {
                        PickedDir = d.SelectedPath;
                        Choice = ExtractMode.Smart;
                        DialogResult = DialogResult.OK;
                    }
                }
            };
            var bar = new FlowLayoutPanel {
                Location = new System.Drawing.Point(12, 376), Size = new System.Drawing.Size(596, 48),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            bar.Controls.AddRange(new Control[] { smart, folder, here, pick });
            // Pressing Enter triggers the smart button.
            AcceptButton = smart;

            Controls.AddRange(new Control[] { title, meta, list, bar });
        }
    }
}
