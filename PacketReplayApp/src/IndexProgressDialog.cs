/*
 * Polls a StreamingPacketSource every 150 ms and shows indexing progress as a 0–1000 bar plus byte
 * and packet counts. When the source stops growing, the dialog closes itself: with OK if indexing
 * ran to the end, or with Cancel if the user pressed the stop button, which calls StopIndexing.
 * Closing it any other way only stops the timer, and indexing goes on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PacketReplayApp
{
    /// <summary>
    /// ストリーミング索引作成の進捗表示。
    /// 閉じてもバックグラウンド作成は継続。「作成中止」はそこまでの範囲で確定。
    /// </summary>
    public class IndexProgressDialog : Form
    {
        private readonly StreamingPacketSource src;
        private readonly Timer timer;
        private readonly ProgressBar bar;
        private readonly Label lblInfo;
        private readonly Label lblDetail;
        private readonly Button btnCancel;
        private bool cancelled;

        public IndexProgressDialog(StreamingPacketSource source)
        {
            src = source;

            Text = "索引を作成しています";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(452, 156);
            Font = new Font("BIZ UDゴシック", 9f);

            lblInfo = new Label
            {
                Text = "索引をバックグラウンドで作成しています。\nこのまま閲覧・再生できます（×で閉じても作成は続きます）。",
                Location = new Point(16, 12), AutoSize = true
            };
            bar = new ProgressBar
            {
                Location = new Point(16, 58), Size = new Size(420, 24),
                Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous
            };
            lblDetail = new Label { Text = "", Location = new Point(16, 90), AutoSize = true };
            btnCancel = new Button
            {
                Text = "索引作成を中止（ここまでで確定）",
                Location = new Point(216, 118), Size = new Size(220, 30)
            };
            btnCancel.Click += BtnCancel_Click;

            Controls.Add(lblInfo);
            Controls.Add(bar);
            Controls.Add(lblDetail);
            Controls.Add(btnCancel);
            // Pressing Escape clicks the stop button, so it requests StopIndexing rather than just
            // closing.
            CancelButton = btnCancel;

            // A Windows Forms timer, so ticks run on the UI thread and may update the controls
            // directly.
            timer = new Timer { Interval = 150 };
            timer.Tick += Timer_Tick;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            UpdateProgress();  // 即時に一度更新（0%固定に見えないように）
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        private void UpdateProgress()
        {
            long total = src.FileLength;
            long indexed = src.IndexedBytes;
            // The clamp keeps the computed value within the bar's Maximum, since ProgressBar.Value
            // throws when out of range.
            if (indexed > total) indexed = total;

            // Per-mille of the file: 300 MB indexed of 1200 MB gives 250, a quarter of the bar.
            // The multiplication is done in long, and a zero-length file shows 0.
            bar.Value = total > 0 ? (int)(indexed * 1000 / total) : 0;
            lblDetail.Text = $"{FmtBytes(indexed)} / {FmtBytes(total)}   （{src.Count:N0} パケット）";

            if (!src.IsGrowing)   // 作成完了（完走 or 中止）→ 自動で閉じる
            {
                timer.Stop();
                // A stopped run keeps its partial position, while a completed run is forced full
                // in case the last sample lagged.
                if (!cancelled) bar.Value = 1000;
                DialogResult = cancelled ? DialogResult.Cancel : DialogResult.OK;
                Close();
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // The flag only selects the result used at auto-close, so the dialog stays open until
            // the source stops growing.
            cancelled = true;
            btnCancel.Enabled = false;
            lblInfo.Text = "読み込みを中断しています...";
            src.StopIndexing();
            // 走査ループが終了したら上記の自動クローズで抜ける
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // ×で閉じても索引作成は継続
            timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses 1024-based units: 1,572,864 bytes shows "1.5 MB", and 1800 bytes (about 1.76 KB)
        /// shows "2 KB" because F0 rounds.
        /// </summary>
        private static string FmtBytes(long b)
        {
            if (b >= 1024L * 1024 * 1024) return $"{b / 1024.0 / 1024 / 1024:F2} GB";
            if (b >= 1024L * 1024) return $"{b / 1024.0 / 1024:F1} MB";
            if (b >= 1024) return $"{b / 1024.0:F0} KB";
            return $"{b} B";
        }
    }
}
