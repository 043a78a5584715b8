using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PacketReplayApp
{
    /// <summary>
    /// メイン画面。PCAP を開いて一覧表示し、フィルタ・UDPデータ編集・選択インタフェースからの再送を行う。
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The test class builds the same path to save and restore the user's history, so the two
        /// must stay equal.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PacketReplayApp", "filter_history.json");

        /// <summary>フィルタ欄（送信元IP, 送信元ポート, 宛先IP, 宛先ポート, プロトコル, 長さ）が比べる一覧の列。</summary>
        private static readonly string[] FilterColumns = { "SrcIP", "SrcPort", "DstIP", "DstPort", "Protocol", "Length" };

        internal readonly PacketListView listView = new PacketListView { Dock = DockStyle.Fill };
        internal readonly InterfaceComboBox cmbInterface = new InterfaceComboBox { Width = 280 };
        /// <summary>
        /// Index i in filters lines up with FilterColumns[i], labels[i], the history lists in
        /// RefreshHistory and the argument order of AddCurrentFilter; reordering one breaks the
        /// others.
        /// </summary>
        internal readonly FilterComboBox[] filters = new FilterComboBox[6];
        internal readonly Button btnOpen, btnSend, btnStop, btnApply;
        internal readonly ToolStripStatusLabel lblStatus = new ToolStripStatusLabel("ファイルを開いてください");
        /// <summary>
        /// Ticks may come later than 1 ms; ReplayTick sends every packet already due, so pacing
        /// follows replayClock, not the tick rate.
        /// </summary>
        private readonly Timer replayTimer = new Timer { Interval = 1 };
        private readonly Stopwatch replayClock = new Stopwatch();
        /// <summary>編集済みのバイト列（パケット番号ごと）。行はファイルから読み直されるため別に保持する。</summary>
        private readonly Dictionary<int, byte[]> edits = new Dictionary<int, byte[]>();
        /// <summary>
        /// Never null: LoadHistory falls back to an empty history.
        /// </summary>
        private readonly FilterHistory history;

        private StreamingPacketSource fileSource;
        private FilteredStreamingSource filteredSource;
        private IndexProgressDialog progress;

        // 再送中の状態
        private LibPcapLiveDevice replayDevice;
        /// <summary>
        /// Captured at start so later list changes do not redirect a running replay; OpenFile and
        /// ApplyFilter stop the replay before swapping sources.
        /// </summary>
        private IPacketSource replaySource;
        private IReadOnlyList<int> replayRows;
        private int replayPos, replaySent;
        /// <summary>
        /// Null means nothing has been sent yet, which makes the next packet due at 0 ms.
        /// </summary>
        private DateTime? replayLastTs;
        private double replayLastDue;

        public MainForm()
        {
            Text = "PacketReplayApp";
            ClientSize = new Size(1200, 680);
            Font = new Font("BIZ UDゴシック", 9F);
            StartPosition = FormStartPosition.CenterScreen;

            btnOpen = new Button { Text = "ファイルを開く", AutoSize = true };
            btnSend = new Button { Text = "送信", AutoSize = true, Enabled = false };
            btnStop = new Button { Text = "停止", AutoSize = true, Enabled = false };
            btnApply = new Button { Text = "適用", AutoSize = true };
            btnOpen.Click += (s, e) => OpenFileWithDialog();
            btnSend.Click += (s, e) => StartReplay();
            btnStop.Click += (s, e) => StopReplay();
            btnApply.Click += (s, e) => ApplyFilter();

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            toolbar.Controls.AddRange(new Control[] { btnOpen, cmbInterface, btnSend, btnStop });

            var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            string[] labels = { "送信元IP", "送信元ポート", "宛先IP", "宛先ポート", "プロトコル", "長さ" };
            for (int i = 0; i < filters.Length; i++)
            {
                // Even indexes (the two IPs and protocol) get the wider box.
                filters[i] = new FilterComboBox { Width = i % 2 == 0 ? 130 : 80 };
                filterRow.Controls.Add(new Label { Text = labels[i], AutoSize = true, Margin = new Padding(6, 8, 0, 0) });
                filterRow.Controls.Add(filters[i]);
            }
            filterRow.Controls.Add(btnApply);

            listView.AddColumn("No", "No", 70);
            listView.AddColumn("Time", "時刻", 100);
            listView.AddColumn("SrcIP", "送信元IP", 130);
            listView.AddColumn("DstIP", "宛先IP", 130);
            listView.AddColumn("SrcPort", "送信元ポート", 90);
            listView.AddColumn("DstPort", "宛先ポート", 90);
            listView.AddColumn("Protocol", "プロトコル", 80);
            listView.AddColumn("Length", "長さ", 60);
            listView.AddColumn("Info", "情報", 300, true, "ダブルクリックでUDPデータを編集");
            listView.RowDoubleClick += (s, e) => EditRow(e.RowIndex);

            var status = new StatusStrip();
            status.Items.Add(lblStatus);

            // 先に追加した一覧が最後にドッキングされ、残りを埋める
            Controls.Add(listView);
            Controls.Add(filterRow);
            Controls.Add(toolbar);
            Controls.Add(status);

            // Every tick drives the replay state machine; the timer runs only between StartReplay
            // and StopReplay.
            replayTimer.Tick += (s, e) => ReplayTick();

            history = LoadHistory();
            RefreshHistory();
            Logger.Info("起動しました");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Only LoadInterfaces enables sending, so without Npcap the send button stays
            // disabled.
            if (NpcapChecker.EnsureInstalled(this))
                LoadInterfaces();
            else
                Logger.Warning("Npcap が利用できないため送信は無効です");
        }

        private void LoadInterfaces()
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (LibPcapLiveDevice dev in LibPcapLiveDeviceList.Instance)
                {
                    // Falls back from friendly name to description to device name, so every item
                    // has a non-empty label when Name is non-empty.
                    string name = !string.IsNullOrEmpty(dev.Interface.FriendlyName) ? dev.Interface.FriendlyName
                                : !string.IsNullOrEmpty(dev.Description) ? dev.Description : dev.Name;
                    cmbInterface.Items.Add(new InterfaceItem
                    {
                        Device = dev,
                        Name = name,
                        Nic = nics.FirstOrDefault(n => n.Name == dev.Name || dev.Name.EndsWith(n.Id, StringComparison.OrdinalIgnoreCase))
                    });
                }
                if (cmbInterface.Items.Count > 0) cmbInterface.SelectedIndex = 0;
                // Enabled even with zero devices; StartReplay rejects the missing selection.
                btnSend.Enabled = true;
                Logger.Info($"インタフェース一覧: {cmbInterface.Items.Count} 件");
            }
            catch (Exception ex)
            {
                Logger.Error("インタフェース一覧の取得に失敗しました", ex);
                lblStatus.Text = "インタフェース一覧を取得できません: " + ex.Message;
            }
        }

        // ---------- ファイル ----------

        private void OpenFileWithDialog()
        {
            using (var dlg = new OpenFileDialog { Title = "PCAP ファイルを開く", Filter = "PCAP ファイル (*.pcap;*.cap)|*.pcap;*.cap|すべてのファイル (*.*)|*.*" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) OpenFile(dlg.FileName);
            }
        }

        internal void OpenFile(string path)
        {
            StreamingPacketSource src;
            try
            {
                src = new StreamingPacketSource(path);
            }
            catch (Exception ex)
            {
                Logger.Error($"ファイルを開けませんでした: {path}", ex);
                MessageBox.Show(this, ex.Message, "ファイルを開けません", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Nothing is replaced until the new file has opened, so a failed open leaves the
            // current file and replay untouched.
            StopReplay();
            CloseProgress();   // 前のファイルの進捗表示は、そのソースを破棄する前に閉じる
            // The list moves to the new source before the old ones are disposed, so it never reads
            // a disposed source.
            listView.Source = src;
            filteredSource?.Dispose();
            filteredSource = null;
            fileSource?.Dispose();
            fileSource = src;
            // Edits are keyed by packet number of the previous file and would land on the wrong
            // packets.
            edits.Clear();
            Text = "PacketReplayApp - " + Path.GetFileName(path);
            lblStatus.Text = "開きました: " + path;
            Logger.Info($"ファイルを開きました: {path}");

            // モードレス表示：索引作成中も一覧を閲覧できる
            progress = new IndexProgressDialog(src);
            // Closed by CloseProgress on the next open or when the form closes.
            progress.Show(this);
        }

        private void CloseProgress()
        {
            if (progress != null && !progress.IsDisposed) progress.Close();
            progress = null;
        }

        // ---------- フィルタ ----------

        internal void ApplyFilter()
        {
            string[] values = filters.Select(f => f.FilterText.Trim()).ToArray();
            // History is recorded even with no file open or with every box blank.
            FilterHistoryManager.AddCurrentFilter(history, values[0], values[1], values[2], values[3], values[4], values[5]);
            SaveHistory();
            RefreshHistory();
            if (fileSource == null) return;

            StopReplay();
            Func<PacketInfo, bool> predicate = BuildPredicate(values);
            FilteredStreamingSource old = filteredSource;
            // A null predicate means no filter, so the unfiltered fileSource is shown instead of a
            // pass-all scan.
            filteredSource = predicate != null ? new FilteredStreamingSource(fileSource.FilePath, predicate) : null;
            listView.Source = (IPacketSource)filteredSource ?? fileSource;
            // Disposed only after the list has switched away from it.
            old?.Dispose();
            Logger.Info("フィルタ適用: " + string.Join(" / ", values));
        }

        /// <summary>
        /// 空欄以外の各欄が、一覧に表示される値と大文字小文字を区別せず一致する行だけを通す。全欄空なら null。
        /// </summary>
        internal static Func<PacketInfo, bool> BuildPredicate(string[] values)
        {
            // IsNullOrWhiteSpace also accepts null entries. Example: {"", "1234", "", "", "", ""}
            // gives the single condition SrcPort = "1234".
            var conds = Enumerable.Range(0, FilterColumns.Length)
                .Where(i => !string.IsNullOrWhiteSpace(values[i]))
                .Select(i => new KeyValuePair<string, string>(FilterColumns[i], values[i].Trim()))
                .ToArray();
            if (conds.Length == 0) return null;
            // Compares against the displayed cell text, so a box must hold what the list shows,
            // such as "-" for a frame without ports.
            return p => conds.All(c => string.Equals(PacketListView.GetCellText(p, c.Key), c.Value, StringComparison.OrdinalIgnoreCase));
        }

        private static FilterHistory LoadHistory()
        {
            try
            {
                // A missing file or a JSON null gives an empty history; an unreadable file is
                // logged and overwritten on the next save.
                if (File.Exists(HistoryPath))
                    return JsonSerializer.Deserialize<FilterHistory>(File.ReadAllText(HistoryPath)) ?? new FilterHistory();
            }
            catch (Exception ex)
            {
                Logger.Error("フィルタ履歴の読み込みに失敗しました", ex);
            }
            return new FilterHistory();
        }

        private void SaveHistory()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath));
                File.WriteAllText(HistoryPath, JsonSerializer.Serialize(history));
            }
            catch (Exception ex)
            {
                Logger.Error("フィルタ履歴の保存に失敗しました", ex);
            }
        }

        private void RefreshHistory()
        {
            // Same order as filters and FilterColumns.
            List<string>[] lists = { history.SrcIPHistory, history.SrcPortHistory, history.DstIPHistory,
                                     history.DstPortHistory, history.ProtocolHistory, history.LengthHistory };
            for (int i = 0; i < filters.Length; i++) filters[i].SetHistory(lists[i]);
        }

        // ---------- UDPデータ編集 ----------

        internal void EditRow(int index)
        {
            // A row index past the source or an unreadable row yields nothing to edit.
            PacketInfo p = listView.Source?.GetRow(index);
            if (p == null) return;
            // 以前に編集していれば、その内容から編集を続ける
            if (edits.TryGetValue(p.Number, out byte[] kept)) p.RawData = kept;

            // Only after OK is the edited RawData recorded in edits.
            using (var dlg = new UdpDataEditDialog(p))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            // Keyed by packet number, not row index, because filtering re-reads rows from the file
            // and changes their indexes.
            edits[p.Number] = p.RawData;
            listView.InvalidateRow(index);
        }

        // ---------- 再送 ----------

        private void StartReplay()
        {
            var item = cmbInterface.SelectedItem as InterfaceItem;
            IPacketSource src = listView.Source;
            if (item == null) { lblStatus.Text = "送信するインタフェースを選択してください"; return; }
            if (src == null || src.Count == 0) { lblStatus.Text = "送信するパケットがありません"; return; }

            // 選択行が無ければ全行を送る
            IReadOnlyList<int> rows = listView.SelectedIndices;
            // The row count is fixed here; rows indexed after this point are not sent.
            if (rows.Count == 0) rows = Enumerable.Range(0, src.Count).ToList();

            try
            {
                // Opened here and closed only in StopReplay; if Open throws, no replay state has
                // changed.
                item.Device.Open();
            }
            catch (Exception ex)
            {
                Logger.Error($"デバイスを開けませんでした: {item.Name}", ex);
                lblStatus.Text = "デバイスを開けませんでした: " + ex.Message;
                return;
            }

            replayDevice = item.Device;
            replaySource = src;
            replayRows = rows;
            replayPos = replaySent = 0;
            replayLastTs = null;
            replayLastDue = 0;
            btnSend.Enabled = false;
            btnStop.Enabled = true;
            Logger.Info($"送信開始: {item.Name}  {rows.Count} パケット");
            // Restarted just before the timer so the first packet, due at 0 ms, goes out on the
            // first tick.
            replayClock.Restart();
            replayTimer.Start();
        }

        /// <summary>
        /// UIスレッドのタイマーで、送信時刻に達したパケットを送る（ソースの読み取りはUIスレッドのみ）。
        /// </summary>
        private void ReplayTick()
        {
            // Sends every packet that is due in one tick, and returns as soon as the next one is
            // not yet due.
            while (replayPos < replayRows.Count)
            {
                int index = replayRows[replayPos];
                PacketInfo p = replaySource.GetRow(index);
                // Unreadable rows are skipped without counting as sent or moving the timing base.
                if (p == null) { replayPos++; continue; }

                // 直前に送ったパケットとの記録時刻の差だけ待つ
                double due = replayLastTs.HasValue
                    ? replayLastDue + Math.Max(0, (p.Timestamp - replayLastTs.Value).TotalMilliseconds)
                    : 0;
                if (replayClock.Elapsed.TotalMilliseconds < due) return;

                // A kept edit replaces the bytes read from the file.
                if (!edits.TryGetValue(p.Number, out byte[] data)) data = p.RawData;
                try
                {
                    replayDevice.SendPacket(data);
                }
                catch (Exception ex)
                {
                    Logger.Error($"送信に失敗しました: No.{p.Number}", ex);
                    // StopReplay writes its own status, so the failure text must be set after it.
                    StopReplay();
                    lblStatus.Text = "送信に失敗しました: " + ex.Message;
                    return;
                }

                listView.HighlightIndex = index;
                listView.EnsureVisiblePlayhead(index);
                replayLastTs = p.Timestamp;
                replayLastDue = due;
                replayPos++;
                replaySent++;
                lblStatus.Text = $"送信中: {replaySent} / {replayRows.Count} パケット";
            }
            StopReplay();
        }

        private void StopReplay()
        {
            // Returns early when nothing is running, so callers may stop unconditionally.
            if (replayDevice == null) return;
            replayTimer.Stop();
            try { replayDevice.Close(); }
            catch (Exception ex) { Logger.Error("デバイスのクローズに失敗しました", ex); }
            replayDevice = null;
            replaySource = null;
            btnSend.Enabled = true;
            btnStop.Enabled = false;
            listView.HighlightIndex = -1;
            // replaySent keeps the last count until the next start.
            lblStatus.Text = $"送信終了: {replaySent} パケット送信しました";
            Logger.Info(lblStatus.Text);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Same order as OpenFile: stop the replay and close the progress dialog before the
            // sources are detached and disposed.
            StopReplay();
            CloseProgress();
            listView.Source = null;
            filteredSource?.Dispose();
            fileSource?.Dispose();
            Logger.Info("終了します");
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to no container, so it is disposed explicitly.
            if (disposing) replayTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
