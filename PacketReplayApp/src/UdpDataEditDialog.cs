/*
 * Opens one captured Ethernet frame so that only its UDP payload can be edited. The constructor
 * copies the frame into editBuffer and finds the payload with PacketDotNet. It then fills a
 * 16-column hex grid, an ASCII pane and a read-only header dump from that copy. Each committed
 * cell edit writes one byte into editBuffer at payloadOffset plus the cell's grid position, then
 * refreshes the ASCII pane. OK hands the buffer back to the PacketInfo and rewrites its summary.
 * Cancel leaves the PacketInfo as it was, and Reset copies the frame again.
 */
using PacketDotNet;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PacketReplayApp
{
    /// <summary>
    /// UDPパケットのデータ部を16進数で表示・編集するダイアログ
    /// ヘッダ部は表示のみ（編集不可）、データ部（ペイロード）は自由に編集可
    /// </summary>
    public class UdpDataEditDialog : Form
    {
        /// <summary>
        /// The packet being edited. Its RawData is read when the dialog opens and on Reset, and
        /// only OK replaces it.
        /// </summary>
        private readonly PacketInfo packetInfo;
        /// <summary>
        /// When the frame is not UDP, this equals the buffer length.
        /// </summary>
        private int payloadOffset = 0;  // ペイロード先頭の絶対オフセット
        /// <summary>
        /// Stays zero when no UDP payload is found. The grid, the ASCII pane and the selection
        /// handler each treat zero as the empty case.
        /// </summary>
        private int payloadLength = 0;  // ペイロード長（末尾のパディングやFCSは含まない）
        /// <summary>
        /// Working copy of the whole frame, headers included, so absolute offsets index it
        /// directly. Edits collect here until OK.
        /// </summary>
        private byte[] editBuffer;

        // UI
        private RichTextBox rtbHeader;
        private DataGridView dgvHex;
        private RichTextBox rtbAscii;
        private Button btnOK, btnCancel, btnReset;
        private Label lblInfo;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;

        /// <summary>
        /// Bytes per grid row and per ASCII line. Grid cell (row, column) maps to payload byte row
        /// * 16 + column.
        /// </summary>
        private const int BytesPerRow = 16;

        /// <summary>
        /// Set by a committed byte edit and cleared by Reset. BtnOK_Click does not read it.
        /// </summary>
        public bool Modified { get; private set; } = false;

        /// <summary>
        /// The order matters. InitDialog must build the controls first, because ParsePacket writes
        /// lblInfo. ParsePacket must run before the three views, because they read editBuffer,
        /// payloadOffset and payloadLength.
        /// </summary>
        public UdpDataEditDialog(PacketInfo packet)
        {
            packetInfo = packet;
            InitDialog();
            ParsePacket();
            PopulateHexGrid();
            UpdateAsciiView();
            UpdateHeaderView();
        }

        private void InitDialog()
        {
            Text = $"UDPデータ編集  [パケット No.{packetInfo.Number}]";
            Size = new Size(900, 640);
            MinimumSize = new Size(700, 500);
            Font = new Font("BIZ UDゴシック", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;

            BuildLayout();
        }

        private void BuildLayout()
        {
            // 上部情報ラベル
            lblInfo = new Label
            {
                Dock = DockStyle.None,
                Location = new Point(8, 8),
                Size = new Size(860, 20),
                Font = new Font("BIZ UDゴシック", 9F, FontStyle.Bold),
                ForeColor = Color.DarkBlue
            };
            Controls.Add(lblInfo);

            // ヘッダ情報（読み取り専用）
            var lblHeaderTitle = new Label
            {
                Text = "◆ ヘッダ情報（編集不可）",
                Location = new Point(8, 32),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            Controls.Add(lblHeaderTitle);

            rtbHeader = new RichTextBox
            {
                Location = new Point(8, 52),
                Size = new Size(866, 72),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                Font = new Font("Consolas", 8.5F),
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both
            };
            Controls.Add(rtbHeader);

            // データ部編集グリッド（16進数表示）
            var lblDataTitle = new Label
            {
                Text = "◆ データ部（16進数編集可能）",
                Location = new Point(8, 132),
                AutoSize = true,
                ForeColor = Color.DarkGreen,
                Font = new Font("BIZ UDゴシック", 9F, FontStyle.Bold)
            };
            Controls.Add(lblDataTitle);

            BuildHexGrid();

            // ASCII表示（右側）
            var lblAscii = new Label
            {
                Text = "ASCII",
                Location = new Point(720, 132),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            Controls.Add(lblAscii);

            rtbAscii = new RichTextBox
            {
                Location = new Point(720, 152),
                Size = new Size(155, 380),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right,
                ReadOnly = true,
                Font = new Font("Consolas", 9F),
                BackColor = Color.FromArgb(250, 250, 240),
                BorderStyle = BorderStyle.FixedSingle,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            Controls.Add(rtbAscii);

            // ボタン
            btnOK = new Button
            {
                Text = "OK（適用）",
                Size = new Size(110, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Font = new Font("BIZ UDゴシック", 9F, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 240, 220),
                FlatStyle = FlatStyle.Flat
            };
            btnOK.Click += BtnOK_Click;

            // Clicking Cancel closes the dialog through its DialogResult alone. No handler runs,
            // so the edits in editBuffer are dropped.
            btnCancel = new Button
            {
                Text = "キャンセル",
                Size = new Size(100, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Font = new Font("BIZ UDゴシック", 9F),
                DialogResult = DialogResult.Cancel
            };

            btnReset = new Button
            {
                Text = "元に戻す",
                Size = new Size(100, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = new Font("BIZ UDゴシック", 9F)
            };
            btnReset.Click += BtnReset_Click;

            Controls.AddRange(new Control[] { btnOK, btnCancel, btnReset });

            // ステータスバー
            statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel("ダブルクリックでセルを編集  |  ※データ部のみ編集可能");
            statusStrip.Items.Add(lblStatus);
            Controls.Add(statusStrip);

            // リサイズ対応
            Resize += (s, e) => PositionButtons();
            // Called once directly, because the Resize handler is attached after InitDialog has
            // already set the size. statusStrip has to exist by now, since PositionButtons reads
            // its height.
            PositionButtons();

            // キーボードショートカット
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void BuildHexGrid()
        {
            dgvHex = new DataGridView
            {
                Location = new Point(8, 152),
                Size = new Size(700, 380),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.Fixed3D,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowHeadersWidth = 72,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
                ScrollBars = ScrollBars.Vertical
            };

            dgvHex.RowHeadersDefaultCellStyle.Font = new Font("Consolas", 8.5F);
            dgvHex.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgvHex.ColumnHeadersDefaultCellStyle.Font = new Font("Consolas", 8.5F);

            // 16列（バイトごと）を追加
            for (int col = 0; col < BytesPerRow; col++)
            {
                var column = new DataGridViewTextBoxColumn
                {
                    HeaderText = col.ToString("X2"),
                    Name = $"col{col}",
                    Width = 36,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = new DataGridViewCellStyle
                    {
                        Font = new Font("Consolas", 9.5F),
                        Alignment = DataGridViewContentAlignment.MiddleCenter
                    }
                };
                dgvHex.Columns.Add(column);
            }

            // CellValidating runs before CellEndEdit. The end-edit handler therefore sees only
            // values that passed the hex check or were left empty.
            dgvHex.CellEndEdit += DgvHex_CellEndEdit;
            dgvHex.CellValidating += DgvHex_CellValidating;
            dgvHex.SelectionChanged += DgvHex_SelectionChanged;

            // Puts the arrow cursor back on every mouse move over the grid.
            dgvHex.MouseMove += (s, e) => dgvHex.Cursor = Cursors.Default;

            Controls.Add(dgvHex);
        }

        private void PositionButtons()
        {
            // Buttons sit 42 pixels above the status strip. With a 884-pixel client width, OK
            // starts at x 654 and ends at 764, and Cancel starts at 770.
            int bottom = ClientSize.Height - statusStrip.Height - 42;
            btnReset.Location = new Point(8, bottom);
            btnOK.Location = new Point(ClientSize.Width - 230, bottom);
            btnCancel.Location = new Point(ClientSize.Width - 114, bottom);
        }

        private void ParsePacket()
        {
            // The copy is made before parsing, so an editable buffer exists even if parsing
            // throws.
            editBuffer = (byte[])packetInfo.RawData.Clone();
            // Reset to zero here; the branches below move it to the real payload start or to the
            // frame length.
            payloadOffset = 0;
            try
            {
                var packet = Packet.ParsePacket(LinkLayers.Ethernet, packetInfo.RawData);
                var udp = packet.Extract<UdpPacket>();

                if (udp != null && udp.PayloadData != null)
                {
                    // ペイロードの開始オフセットと長さは UDP ペイロードの位置から取る
                    // The payload is taken where UDP puts it, not counted back from the end of the
                    // frame, so Ethernet padding or a trailing FCS stays out. For example, a 60-byte
                    // padded frame with a 2-byte payload gives offset 42 (0x002A), which is 14
                    // Ethernet + 20 IP + 8 UDP.
                    payloadOffset = udp.PayloadDataSegment.Offset;
                    payloadLength = udp.PayloadData.Length;

                    lblInfo.Text = $"パケット No.{packetInfo.Number}  " +
                                   $"{packetInfo.SourceIP}:{packetInfo.SourcePort} → " +
                                   $"{packetInfo.DestinationIP}:{packetInfo.DestinationPort}  " +
                                   $"UDPペイロード: {payloadLength} バイト  " +
                                   $"(オフセット 0x{payloadOffset:X4})";
                }
                else
                {
                    // The payload length stays zero and the offset goes to the frame length, so the
                    // grid and ASCII view show their empty state.
                    payloadOffset = packetInfo.RawData.Length;
                    lblInfo.Text = $"パケット No.{packetInfo.Number}  ─ ペイロードなし";
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("UDPパケット解析エラー: " + ex.Message);
                // payloadLength is left at its initial zero, so every view shows the empty state.
                payloadOffset = packetInfo.RawData.Length; // ペイロードなし
            }
        }

        private void PopulateHexGrid()
        {
            dgvHex.Rows.Clear();

            // With no payload, the grid shows one grey, read-only row of "--" placeholders. This
            // means no cell can map to a byte.
            if (payloadLength <= 0)
            {
                // ペイロードなし
                dgvHex.Rows.Add();
                dgvHex.Rows[0].HeaderCell.Value = "0000";
                dgvHex.Rows[0].DefaultCellStyle.BackColor = Color.LightGray;
                dgvHex.Rows[0].ReadOnly = true;
                for (int c = 0; c < BytesPerRow; c++)
                    dgvHex[c, 0].Value = "--";
                return;
            }

            // Rounds up to whole rows. For example, a 20-byte payload gives (20 + 15) / 16 = 2
            // rows, with the second row holding bytes 16 to 19 in columns 0 to 3.
            int rowCount = (payloadLength + BytesPerRow - 1) / BytesPerRow;
            dgvHex.Rows.Add(rowCount);

            for (int row = 0; row < rowCount; row++)
            {
                int offset = row * BytesPerRow;
                // Row headers show the offset relative to the payload start, not to the frame.
                dgvHex.Rows[row].HeaderCell.Value = $"{offset:X4}";

                for (int col = 0; col < BytesPerRow; col++)
                {
                    int byteIdx = offset + col;
                    if (byteIdx < payloadLength)
                    {
                        byte val = editBuffer[payloadOffset + byteIdx];
                        dgvHex[col, row].Value = val.ToString("X2");
                    }
                    else
                    {
                        dgvHex[col, row].Value = "";
                        // Cells past the payload end in the last row are blanked, greyed and made
                        // read-only. A value typed there can never reach the buffer.
                        dgvHex[col, row].ReadOnly = true;
                        dgvHex[col, row].Style.BackColor = Color.FromArgb(230, 230, 230);
                    }
                }
            }
        }

        private void UpdateHeaderView()
        {
            var sb = new StringBuilder();
            try
            {
                var packet = Packet.ParsePacket(LinkLayers.Ethernet, packetInfo.RawData);
                var ip = packet.Extract<IPPacket>();
                var udp = packet.Extract<UdpPacket>();

                if (ip != null)
                {
                    // Assumes a 14-byte Ethernet header at the start of the frame.
                    string ehdr = FormatHexLine(packetInfo.RawData, 0, 14);
                    sb.AppendLine($"[Ethernet]  {ehdr}");

                    // Uses the parsed IP header length and falls back to 20 bytes when HeaderData
                    // is null.
                    int ipLen = ip.HeaderData?.Length ?? 20;
                    string ipHdr = FormatHexLine(packetInfo.RawData, 14, ipLen);
                    sb.AppendLine($"[IP Header] {ipHdr}");
                    sb.AppendLine($"            Src: {ip.SourceAddress}  Dst: {ip.DestinationAddress}  TTL: {ip.TimeToLive}");
                }

                if (udp != null)
                {
                    // The 8-byte UDP header sits directly before the payload. For example,
                    // payloadOffset 42 gives a header at 34 to 41. Math.Max stops a negative start
                    // when payloadOffset is below 8.
                    int udpOffset = payloadOffset - 8;
                    string udpHdr = FormatHexLine(packetInfo.RawData, Math.Max(0, udpOffset), 8);
                    sb.AppendLine($"[UDP Header]{udpHdr}");
                    sb.AppendLine($"            SrcPort: {udp.SourcePort}  DstPort: {udp.DestinationPort}  Len: {udp.Length}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("ヘッダ解析エラー: " + ex.Message);
            }

            rtbHeader.Text = sb.ToString();
        }

        private string FormatHexLine(byte[] data, int start, int len)
        {
            // Clamps the end to the array, so a short frame yields fewer bytes rather than an
            // exception.
            int end = Math.Min(start + len, data.Length);
            var parts = new List<string>();
            for (int i = start; i < end; i++)
                parts.Add(data[i].ToString("X2"));
            return string.Join(" ", parts);
        }

        private void UpdateAsciiView()
        {
            if (payloadLength <= 0)
            {
                rtbAscii.Text = "(ペイロードなし)";
                return;
            }

            var sb = new StringBuilder();
            for (int i = 0; i < payloadLength; i += BytesPerRow)
            {
                for (int j = i; j < Math.Min(i + BytesPerRow, payloadLength); j++)
                {
                    byte b = editBuffer[payloadOffset + j];
                    // Bytes 0x20 to 0x7E print as themselves and all others as '.'. Each line
                    // covers the same 16 bytes as the matching grid row.
                    sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
                sb.AppendLine();
            }
            rtbAscii.Text = sb.ToString();
        }

        private void DgvHex_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // 2文字の16進数のみ許可（読み取り専用のセルは入力できないので検証しない）
            if (dgvHex[e.ColumnIndex, e.RowIndex].ReadOnly) return;
            string val = e.FormattedValue?.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(val)) return; // 空は許可（後で確定時に判定）

            // Accepts one or two hex digits. A single digit such as "A" passes here and is widened
            // to "0A" when the edit ends.
            if (!System.Text.RegularExpressions.Regex.IsMatch(val, @"^[0-9A-Fa-f]{1,2}$"))
            {
                // Cancelling keeps the editor open on the bad text. Until it is corrected, the
                // cell shows an error and the status bar explains the expected format.
                e.Cancel = true;
                lblStatus.Text = "⚠ 00〜FF の16進数2桁で入力してください";
                dgvHex[e.ColumnIndex, e.RowIndex].ErrorText = "16進数 2桁 (00-FF)";
            }
            else
            {
                dgvHex[e.ColumnIndex, e.RowIndex].ErrorText = string.Empty;
                lblStatus.Text = "ダブルクリックでセルを編集  |  ※データ部のみ編集可能";
            }
        }

        private void DgvHex_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            string val = dgvHex[e.ColumnIndex, e.RowIndex].Value?.ToString()?.Trim() ?? "";
            // An empty cell returns here. The buffer byte keeps its previous value and the cell
            // stays blank.
            if (string.IsNullOrEmpty(val)) return;

            if (byte.TryParse(val, System.Globalization.NumberStyles.HexNumber, null, out byte newByte))
            {
                // Rewrites the cell in two-digit upper-case form. For example, "f" becomes "0F".
                dgvHex[e.ColumnIndex, e.RowIndex].Value = newByte.ToString("X2");

                int col = e.ColumnIndex;
                int row = e.RowIndex;
                int relOffset = row * BytesPerRow + col;
                // For example, row 1, column 3 with payloadOffset 42 gives relative offset 19 and
                // absolute offset 61.
                int absOffset = payloadOffset + relOffset;

                // Bounds check against the whole frame buffer before the write.
                if (absOffset >= 0 && absOffset < editBuffer.Length)
                {
                    editBuffer[absOffset] = newByte;
                    Modified = true;
                    // The yellow bold style marks changed bytes. It lasts until Reset rebuilds the
                    // rows.
                    dgvHex[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.FromArgb(255, 255, 180);
                    dgvHex[e.ColumnIndex, e.RowIndex].Style.Font = new Font("Consolas", 9.5F, FontStyle.Bold);
                    UpdateAsciiView();
                    lblStatus.Text = $"✎ 変更済み  オフセット 0x{absOffset:X4}  値: 0x{newByte:X2}";
                }
            }
        }

        private void DgvHex_SelectionChanged(object sender, EventArgs e)
        {
            if (dgvHex.CurrentCell == null) return;
            int row = dgvHex.CurrentCell.RowIndex;
            int col = dgvHex.CurrentCell.ColumnIndex;
            int relOffset = row * BytesPerRow + col;
            int absOffset = payloadOffset + relOffset;
            // Selecting a padding cell past the payload end leaves the previous status text in
            // place.
            if (relOffset < payloadLength)
                lblStatus.Text = $"ペイロードオフセット: 0x{relOffset:X4} ({relOffset})  絶対オフセット: 0x{absOffset:X4}";
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Hands over the working buffer itself, so the PacketInfo now holds every byte edit.
            packetInfo.RawData = editBuffer;

            try
            {
                // If reparsing throws, the empty catch keeps Info and Length unchanged, while
                // RawData already holds the edited bytes.
                var packet = Packet.ParsePacket(LinkLayers.Ethernet, editBuffer);
                var udp = packet.Extract<UdpPacket>();
                if (udp != null)
                {
                    // The summary shows at most the first 48 payload bytes as spaced hex.
                    string hexSample = BuildHex(editBuffer, payloadOffset, Math.Min(payloadLength, 48));
                    packetInfo.Info = $"UDP {packetInfo.SourcePort} → {packetInfo.DestinationPort} [編集済] | {hexSample}";
                    packetInfo.Length = editBuffer.Length;
                }
            }
            catch { }

            // The dialog is then closed with an OK result, so the caller can tell an applied edit
            // from a cancel.
            Logger.Info($"UDPデータ編集完了: No.{packetInfo.Number}  ペイロードオフセット=0x{payloadOffset:X4}");
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("元のデータに戻しますか？", "元に戻す",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Copies again from packetInfo.RawData, which only OK replaces. Within this
                // dialog, that restores the frame as it was on opening.
                editBuffer = (byte[])packetInfo.RawData.Clone();
                Modified = false;
                // Recreating the rows drops the edit highlights. The header view is not redrawn
                // because it always reads packetInfo.RawData.
                PopulateHexGrid();
                UpdateAsciiView();
                lblStatus.Text = "データをリセットしました";
            }
        }

        private string BuildHex(byte[] data, int start, int count)
        {
            // Clamps to the array end like FormatHexLine. A start at or past the end yields an
            // empty string.
            int end = Math.Min(start + count, data.Length);
            var parts = new List<string>();
            for (int i = start; i < end; i++)
                parts.Add(data[i].ToString("X2"));
            return string.Join(" ", parts);
        }
    }
}
