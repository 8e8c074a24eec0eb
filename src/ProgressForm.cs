/*
 * ProgressForm extracts a queue of archives one at a time and reports on them when the queue runs
 * out. Showing the form calls Next, which dequeues an archive, creates a fresh token source and
 * progress object, and runs Extractor.Run on a background task. A 120 ms timer polls that progress
 * object into the bar and labels. When the task ends, its continuation calls Finished on the UI
 * thread, which records a report line, clears the token source and calls Next again. Once the
 * queue is empty, Done shows the report or opens the output folder, then closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GaltaLia
{
    internal sealed class ProgressForm : Form
    {
        private readonly Queue<string> _queue;
        private readonly ExtractMode _mode;
        private readonly string _destRoot;
        private readonly Label _title, _current, _stats;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Collects report lines across every archive in the queue and is shown once by Done.
        /// </summary>
        private readonly List<string> _report = new List<string>();

        /// <summary>
        /// Non-null only while an extraction is running; FormClosing and StopAll both depend on
        /// that.
        /// </summary>
        private CancellationTokenSource _cts;
        private ExtractProgress _prog;
        private ExtractOptions _opts;
        private Stopwatch _sw;
        /// <summary>
        /// Output of the most recent successful archive, the only one Done may open.
        /// </summary>
        private string _lastOutput;

        public ProgressForm(IEnumerable<string> archives, ExtractMode mode, string destRoot)
        {
            _queue = new Queue<string>(archives);
            _mode = mode;
            _destRoot = destRoot;
            Theme.Apply(this);
            Text = "홍랑이 보따리";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(520, 168);
            _title = new Label { Location = new System.Drawing.Point(18, 14), Size = new System.Drawing.Size(484, 26), Font = Theme.Bold, AutoEllipsis = true };
            _current = new Label { Location = new System.Drawing.Point(18, 44), Size = new System.Drawing.Size(484, 22), ForeColor = Theme.Muted, AutoEllipsis = true };
            // A maximum of 1000 gives the bar tenth-of-a-percent steps.
            _bar = new ProgressBar { Location = new System.Drawing.Point(18, 72), Size = new System.Drawing.Size(484, 18), Maximum = 1000 };
            _stats = new Label { Location = new System.Drawing.Point(18, 98), Size = new System.Drawing.Size(400, 22), ForeColor = Theme.Muted };
            _cancel = Theme.Btn("그만두기", false);
            _cancel.Location = new System.Drawing.Point(410, 124);
            _cancel.Click += (s, e) => StopAll();
            Controls.AddRange(new Control[] { _title, _current, _bar, _stats, _cancel });

            _timer = new System.Windows.Forms.Timer { Interval = 120 };
            _timer.Tick += (s, e) => Tick();
            // Only a queue with archives starts on showing; the empty one of PreviewSample stays up.
            Shown += (s, e) => { if (_queue.Count > 0) Next(); };
            // While a run is active, closing is refused and turned into a cancel; Done's later
            // Close succeeds because _cts is null by then.
            FormClosing += (s, e) => { if (_cts != null) { StopAll(); e.Cancel = true; } };
        }

        // 창만 띄워 보기. 파일을 건드리지 않는다.
        public static ProgressForm PreviewSample()
        {
            // Sets the private labels through object initializers. Its queue is empty, so showing
            // it never calls Next and no extraction runs.
            return new ProgressForm(new string[0], ExtractMode.Smart, null) { _title = { Text = "가족 사진 2024.zip" }, _current = { Text = "가족 사진\\여름 여행\\DSC_0412.jpg" }, _bar = { Value = 420 }, _stats = { Text = "42% · 파일 1,284개 · 186.4 MB/s · 남은 시간 약 9초" } };
        }

        private void StopAll()
        {
            // Emptying the queue makes the next Finished call reach Done instead of starting
            // another archive.
            _queue.Clear();
            if (_cts != null) _cts.Cancel();
            _cancel.Enabled = false;
            _current.Text = "그만두는 중…";
        }

        private void Next()
        {
            if (_queue.Count == 0) { Done(); return; }
            string arc = _queue.Dequeue();
            _title.Text = Path.GetFileName(arc);
            _current.Text = "여는 중…";
            _bar.Value = 0;
            // Each archive gets its own token source, since a cancelled source cannot be reset.
            _cts = new CancellationTokenSource();
            _prog = new ExtractProgress();
            _sw = Stopwatch.StartNew();
            var o = new ExtractOptions { Mode = _mode, DestRoot = _destRoot, PropagateZone = Settings.Zone, Conflict = ConflictAction.Ask };
            // Kept so Finished can read UsedStaging after the worker has filled it in.
            _opts = o;
            var ui = new GuiUi(this);
            _timer.Start();
            var token = _cts.Token;
            // LongRunning gives the worker its own thread because it blocks on dialogs; the
            // continuation posts Finished back to the UI thread. The token is not handed to
            // StartNew, so a cancelled run ends Faulted and Finished words the staging message.
            Task.Factory.StartNew(() => Extractor.Run(arc, o, ui, _prog, token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(t => BeginInvoke((Action)(() => Finished(arc, t))));
        }

        private void Tick()
        {
            if (_prog == null) return;
            // Interlocked.Read keeps these 64-bit counters, written by the worker, from being read
            // half-updated on a 32-bit process.
            long done = Interlocked.Read(ref _prog.Done), total = Interlocked.Read(ref _prog.Total);
            if (total > 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous) { _bar.Style = ProgressBarStyle.Continuous; }
                // For example, 300 done of 1200 gives 250 of 1000, which is 25%; the clamp holds
                // the value in range if done ever passes total.
                _bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / total));
            }
            else if (_bar.Style != ProgressBarStyle.Marquee) { _bar.Style = ProgressBarStyle.Marquee; }
            var cur = _prog.Current;
            // Keeps the previous text while the worker has not set a current entry.
            if (cur != null) _current.Text = cur;
            double secs = _sw.Elapsed.TotalSeconds;
            // The 0.3-second guard avoids huge rates from tiny early intervals; the rate is done
            // units per second, formatted as bytes.
            string speed = secs > 0.3 && total > 0 ? ConflictDialog.Human((long)(done / secs)) + "/s" : "";
            string eta = "";
            if (total > 0 && done > 0 && secs > 1)
            {
                // Linear estimate: after 10 s with 250 of 1000 done, 30 s remain and show as
                // "30초"; 90 s would round up to "2분".
                double left = secs * (total - done) / done;
                eta = " · 남은 시간 약 " + (left < 60 ? Math.Ceiling(left) + "초" : Math.Ceiling(left / 60) + "분");
            }
            _stats.Text = (total > 0 ? Math.Min(100, done * 100 / total) + "% · " : "") + "파일 " + _prog.Files + "개 · " + speed + eta;
        }

        private void Finished(string arc, Task<ExtractResult> t)
        {
            _timer.Stop();
            // One last poll so the labels show the final counts.
            Tick();
            string name = Path.GetFileName(arc);
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException to the exception Run
                // actually threw.
                Exception ex = t.Exception.GetBaseException();
                if (ex is OperationCanceledException)
                {
                    _report.Add(name + (_opts != null && _opts.UsedStaging
                        ? ": 그만뒀어요. 새로 만들던 폴더는 깨끗이 정리했어요."
                        : ": 그만뒀어요. 그만두기 전에 푼 파일은 그 자리에 있어요."));
                }
                else _report.Add(name + ": 풀지 못했어요 — " + ex.Message);
            }
            else if (t.IsCanceled)
            {
                _report.Add(name + ": 그만뒀어요.");
            }
            else
            {
                ExtractResult r = t.Result;
                _lastOutput = r.OutputPath;
                // Lists at most eight failed entries and adds an ellipsis when there are more.
                if (r.Failed.Count > 0)
                    _report.Add(name + ": 파일 " + r.Files + "개를 풀었고 " + r.Failed.Count + "개는 풀지 못했어요.\n  " + string.Join("\n  ", r.Failed.Take(8)) + (r.Failed.Count > 8 ? "\n  …" : ""));
                if (r.Warnings.Count > 0)
                    _report.Add(name + ": 알림 " + r.Warnings.Count + "건\n  " + string.Join("\n  ", r.Warnings.Take(6)) + (r.Warnings.Count > 6 ? "\n  …" : ""));
            }
            // Cleared before Next so a form that is about to close is no longer treated as
            // running.
            _cts = null;
            Next();
        }

        private void Done()
        {
            if (_report.Count > 0)
            {
                // With anything to report, the report replaces opening the folder.
                MessageBox.Show(this, string.Join("\n\n", _report), "홍랑이 보따리", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (_lastOutput != null && Settings.OpenFolder) OpenInExplorer(_lastOutput);
            Close();
        }

        // 탐색기는 시스템 폴더의 explorer.exe로만 띄운다.
        // PATH 첫머리에 가짜 explorer.exe를 심어 두는 수작에 속지 않으려면,
        // 이 프로그램이 뜬 폴더나 PATH를 절대 거치지 않고 Windows 폴더를 직접 짚어야 한다.
        public static string ExplorerPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"); }
        }

        public static void OpenInExplorer(string path)
        {
            try
            {
                // A folder opens directly, a file opens its folder with the file selected, and a
                // missing path does nothing.
                string args = Directory.Exists(path) ? "\"" + path + "\"" : File.Exists(path) ? "/select,\"" + path + "\"" : null;
                if (args == null) return;
                // UseShellExecute false starts the absolute explorer path itself, with the system
                // directory as working folder; a start failure is silently ignored.
                Process.Start(new ProcessStartInfo(ExplorerPath, args) { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory });
            }
            catch (Win32Exception) { }
        }
    }
}
