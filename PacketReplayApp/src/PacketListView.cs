/*
 * Renders packet rows from an IPacketSource as a custom-painted, scrollable multi-column grid,
 * fetching a row through GetRow only while painting the band between topRow and the bottom of the
 * content area. LayoutColumns turns the column list into pixel positions, and OnPaint, HitTest and
 * UpdateScrollbars all share that layout, offset by the horizontal scroll value. topRow, the
 * selected set, anchorIndex and highlightIndex are shared by painting, mouse and keyboard
 * handling. A CountChanged from the source runs ReloadData, which prunes the selection, clamps
 * topRow, rebuilds both scrollbars and repaints. The syncing flag is raised whenever code assigns
 * scrollbar values, so the scroll handlers do not feed those values back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PacketReplayApp
{
    /// <summary>
    /// Multi-column, virtualized list of packets. Scroll/selection state is preserved;
    /// data is read lazily (only visible rows call the data source).
    /// </summary>
    public class PacketListView : Control
    {
        /// <summary>
        /// Name is the key GetCellText and the tooltip logic switch on. Width is ignored for a Fill
        /// column, which gets the leftover width instead.
        /// </summary>
        public sealed class Column
        {
            public string Name;
            public string HeaderText;
            public int Width;
            public bool Fill;
            public string ToolTip;
        }

        /// <summary>
        /// List order is display order, left to right.
        /// </summary>
        private readonly List<Column> columns = new List<Column>();
        private IPacketSource source;

        /// <summary>
        /// Pixel heights used by every row-to-pixel conversion (InvalidateRow, HitTest,
        /// VisibleRowCount, OnPaint).
        /// </summary>
        private int rowHeight = 22;
        private int headerHeight = 26;
        /// <summary>
        /// Index of the first row drawn under the header, kept within 0..count-VisibleRowCount by
        /// ClampTopRow and SetTopRow.
        /// </summary>
        private int topRow;
        private int highlightIndex = -1;
        /// <summary>
        /// Row of the last plain, ctrl or keyboard selection; it is the pivot for shift-click
        /// ranges and arrow-key moves, or -1 when unset.
        /// </summary>
        private int anchorIndex = -1;
        /// <summary>
        /// A fill column never shrinks below this, so a narrow control makes the content wider than
        /// the view and brings up the horizontal scrollbar.
        /// </summary>
        private const int MinFillWidth = 250;
        private const int CellPadLeft = 4;

        /// <summary>
        /// Sorted so SelectedIndices comes out ascending and a row can never be selected twice.
        /// </summary>
        private readonly SortedSet<int> selected = new SortedSet<int>();

        private readonly VScrollBar vscroll = new VScrollBar();
        private readonly HScrollBar hscroll = new HScrollBar();
        private bool syncing;

        private readonly ToolTip toolTip = new ToolTip { ShowAlways = true, AutoPopDelay = 8000, InitialDelay = 500, ReshowDelay = 200 };
        /// <summary>
        /// -2 matches no real row, no -1 and not the header's -3, so the first mouse move always
        /// sets a tip.
        /// </summary>
        private int lastTipRow = -2, lastTipCol = -2;

        public PacketListView()
        {
            // Selectable lets the control take focus so OnKeyDown receives navigation keys; double
            // buffering avoids flicker on full repaints.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            TabStop = true;

            // The vertical scrollbar works in rows with Minimum 0, so its value is used directly
            // as topRow.
            vscroll.Scroll += delegate(object s, ScrollEventArgs e)
            {
                if (!syncing) { topRow = e.NewValue; Invalidate(); }
            };
            // The horizontal value is read as a pixel offset by OnPaint and HitTest, so a repaint
            // is all that is needed.
            hscroll.Scroll += delegate(object s, ScrollEventArgs e) { if (!syncing) Invalidate(); };
            Controls.Add(vscroll);
            Controls.Add(hscroll);
            hscroll.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching stops a longer-lived source from calling ReloadData on a disposed
                // control.
                if (source != null) source.CountChanged -= OnSourceCountChanged;
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- Public API ----------

        public IPacketSource Source
        {
            get { return source; }
            set
            {
                // The old source is unhooked first so its later count changes no longer reload
                // this view; null is allowed and shows an empty list.
                if (source != null) source.CountChanged -= OnSourceCountChanged;
                source = value;
                if (source != null) source.CountChanged += OnSourceCountChanged;
                ReloadData();
            }
        }

        /// <summary>Row highlighted in a distinct colour (capture playhead). -1 = none.</summary>
        public int HighlightIndex
        {
            get { return highlightIndex; }
            set
            {
                // Only the strips of the old and new rows are repainted; InvalidateRow ignores -1,
                // so clearing or first setting the highlight is fine.
                if (highlightIndex == value) return;
                int old = highlightIndex;
                highlightIndex = value;
                InvalidateRow(old);
                InvalidateRow(highlightIndex);
            }
        }

        public IReadOnlyList<int> SelectedIndices
        {
            // Returns a fresh ascending copy, so callers can't change the selection through it.
            get { return selected.ToList(); }
        }

        public event EventHandler SelectionChanged;
        public event EventHandler<PacketRowEventArgs> RowDoubleClick;

        public void AddColumn(string name, string header, int width, bool fill = false, string tooltip = null)
        {
            // No relayout happens here; painting picks the column up at once, but scrollbar ranges
            // only change at the next ReloadData or resize.
            columns.Add(new Column { Name = name, HeaderText = header, Width = width, Fill = fill, ToolTip = tooltip });
        }

        public void ReloadData()
        {
            int count = source != null ? source.Count : 0;
            // Drops indices past the new end, e.g. shrinking from 100 rows to 40 removes 40..99;
            // the anchor is reset the same way.
            selected.RemoveWhere(delegate(int i) { return i >= count; });
            if (anchorIndex >= count) anchorIndex = -1;

            // topRow is clamped before the scrollbars are rebuilt so vscroll.Value is computed
            // from a valid row.
            ClampTopRow();
            UpdateScrollbars();
            Invalidate();
        }

        public void InvalidateRow(int index)
        {
            if (index < 0) return;
            int rel = index - topRow;
            // E.g. index 12 with topRow 10 gives top = 26 + 2*22 = 70; rows wholly above the
            // header or below the content area need no repaint.
            int top = headerHeight + rel * rowHeight;
            if (top + rowHeight < headerHeight || top > ContentAreaHeight) return;
            Invalidate(new Rectangle(0, top, ContentAreaWidth, rowHeight));
        }

        public void EnsureVisible(int index)
        {
            if (index < 0) return;
            int visible = VisibleRowCount;
            if (visible <= 0) return;
            // Scrolls as little as possible: a row above the view becomes the top row, a row below
            // becomes the bottom one, e.g. 20 visible and index 45 gives topRow 26.
            if (index < topRow) SetTopRow(index);
            else if (index >= topRow + visible) SetTopRow(index - visible + 1);
        }

        /// <summary>
        /// Scroll so the playhead row stays on screen and the rows preceding it
        /// remain visible (the playhead sits roughly a third from the top).
        /// Used while streaming a replay. Does nothing if the row is already visible.
        /// </summary>
        public void EnsureVisiblePlayhead(int index)
        {
            if (index < 0) return;
            int visible = VisibleRowCount;
            if (visible <= 0) return;

            if (index >= topRow && index < topRow + visible) return; // already on screen

            // E.g. 30 visible rows and index 100 give topRow 90, so the playhead is the eleventh
            // row shown; SetTopRow clamps this near the start and end of the list.
            SetTopRow(index - visible / 3);
        }

        public struct HitInfo
        {
            public int RowIndex;     // -1 if on header or blank area
            public int ColumnIndex;  // -1 if outside any column
            public string ColumnName;
        }

        public HitInfo HitTest(Point clientPt)
        {
            HitInfo hi = new HitInfo { RowIndex = -1, ColumnIndex = -1, ColumnName = null };
            // Column layout starts at content x = 0, so the scroll offset is added to move from
            // client to content coordinates.
            int hOffset = hscroll.Visible ? hscroll.Value : 0;
            int x = clientPt.X + hOffset;

            int contentWidth;
            var layout = LayoutColumns(out contentWidth);
            for (int i = 0; i < layout.Count; i++)
            {
                if (x >= layout[i].X && x < layout[i].X + layout[i].W)
                {
                    hi.ColumnIndex = i;
                    hi.ColumnName = layout[i].Col.Name;
                    break;
                }
            }

            // Rows are hit only between the header and the horizontal scrollbar, e.g. Y 80 with
            // header 26 and rowHeight 22 gives topRow + 2.
            if (clientPt.Y >= headerHeight && clientPt.Y < ContentAreaHeight)
            {
                int row = topRow + (clientPt.Y - headerHeight) / rowHeight;
                if (row >= 0 && row < (source != null ? source.Count : 0))
                    hi.RowIndex = row;
            }
            return hi;
        }

        // ---------- Internals ----------

        // Area above the scrollbars
        private int ContentAreaWidth { get { return Math.Max(0, ClientSize.Width - vscroll.Width); } }
        /// <summary>
        /// Width always reserves the vertical bar because it stays in place even when disabled;
        /// height subtracts the horizontal bar only while it is shown.
        /// </summary>
        private int ContentAreaHeight { get { return Math.Max(0, ClientSize.Height - (hscroll.Visible ? hscroll.Height : 0)); } }

        private int VisibleRowCount
        {
            // Counts whole rows only, e.g. a 300-pixel content height gives (300 - 26) / 22 = 12;
            // a partly shown last row is not counted.
            get { return Math.Max(0, (ContentAreaHeight - headerHeight) / rowHeight); }
        }

        private sealed class ColLayout
        {
            public Column Col;
            public int X;
            public int W;
        }

        /// <summary>
        /// Fixed columns keep their Width and a Fill column gets what remains of the view, at least
        /// MinFillWidth; e.g. view 800 with 450 fixed gives 350, view 600 gives 250. contentWidth
        /// is the total, which may exceed the view.
        /// </summary>
        private List<ColLayout> LayoutColumns(out int contentWidth)
        {
            List<ColLayout> list = new List<ColLayout>(columns.Count);
            int fixedTotal = 0;
            foreach (Column c in columns) if (!c.Fill) fixedTotal += c.Width;

            int fillWidth = Math.Max(MinFillWidth, ContentAreaWidth - fixedTotal);
            int x = 0;
            foreach (Column c in columns)
            {
                int w = c.Fill ? fillWidth : c.Width;
                list.Add(new ColLayout { Col = c, X = x, W = w });
                x += w;
            }
            contentWidth = x;
            return list;
        }

        private void ClampTopRow()
        {
            int count = source != null ? source.Count : 0;
            // The largest topRow that still fills the view to the bottom, so scrolling never
            // leaves empty space after the last row when there are enough rows.
            int max = Math.Max(0, count - VisibleRowCount);
            if (topRow > max) topRow = max;
            if (topRow < 0) topRow = 0;
        }

        private void SetTopRow(int v)
        {
            int count = source != null ? source.Count : 0;
            int max = Math.Max(0, count - VisibleRowCount);
            // Clamped the same way as ClampTopRow; an unchanged value skips the scrollbar update
            // and repaint.
            v = Math.Min(Math.Max(0, v), max);
            if (v == topRow) return;
            topRow = v;
            syncing = true;
            if (vscroll.Enabled)
                vscroll.Value = Math.Min(topRow, Math.Max(vscroll.Minimum, vscroll.Maximum - vscroll.LargeChange + 1));
            syncing = false;
            Invalidate();
        }

        private void UpdateScrollbars()
        {
            // System metrics are used rather than the bars' current sizes, so the layout doesn't
            // depend on which bar is showing yet.
            int vw = SystemInformation.VerticalScrollBarWidth;
            int hh = SystemInformation.HorizontalScrollBarHeight;

            int contentWidth;
            LayoutColumns(out contentWidth);
            int viewWidth = Math.Max(0, ClientSize.Width - vw);
            // The vertical bar's width is always reserved before deciding whether horizontal
            // scrolling is needed.
            bool needH = contentWidth > viewWidth;

            syncing = true;
            hscroll.Visible = needH;
            if (needH)
            {
                // Sits along the bottom, stopping short of the vertical bar's column; OnPaint
                // fills the corner square.
                hscroll.Location = new Point(0, ClientSize.Height - hh);
                hscroll.Width = viewWidth;
                hscroll.Minimum = 0;
                // With Maximum contentWidth-1 and LargeChange viewWidth the value runs
                // 0..contentWidth-viewWidth, a pixel offset; e.g. 1000 content in a 700 view
                // scrolls up to 300.
                hscroll.Maximum = Math.Max(0, contentWidth - 1);
                hscroll.LargeChange = Math.Max(1, viewWidth);
                hscroll.SmallChange = 20;
                // Keeps the offset valid after the view widens or the content narrows.
                if (hscroll.Value > hscroll.Maximum - hscroll.LargeChange + 1)
                    hscroll.Value = Math.Max(0, hscroll.Maximum - hscroll.LargeChange + 1);
            }
            else hscroll.Value = 0;

            vscroll.Location = new Point(ClientSize.Width - vw, 0);
            vscroll.Width = vw;
            // Set only after the horizontal bar's visibility is settled, because ContentAreaHeight
            // depends on it.
            vscroll.Height = ContentAreaHeight;
            int count = source != null ? source.Count : 0;
            int visible = VisibleRowCount;
            // In rows: Maximum count-1 with LargeChange visible lets the value reach
            // count-visible, the same bound ClampTopRow uses.
            if (count > visible && visible > 0)
            {
                vscroll.Enabled = true;
                vscroll.Minimum = 0;
                vscroll.Maximum = count - 1;
                vscroll.LargeChange = visible;
                vscroll.SmallChange = 1;
                ClampTopRow();
                vscroll.Value = Math.Min(topRow, Math.Max(0, vscroll.Maximum - vscroll.LargeChange + 1));
            }
            else
            {
                // Everything fits or there is no room for a row, so scrolling is disabled and the
                // list shows from row 0.
                vscroll.Enabled = false;
                vscroll.Maximum = 0;
                vscroll.Value = 0;
                topRow = 0;
            }
            syncing = false;
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // A resize changes VisibleRowCount, so topRow can fall out of range and the scrollbars
            // need new ranges.
            ClampTopRow();
            UpdateScrollbars();
            Invalidate();
        }

        // ---------- Painting ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int areaWidth = ContentAreaWidth;
            int areaHeight = ContentAreaHeight;
            int hOffset = hscroll.Visible ? hscroll.Value : 0;

            int contentWidth;
            var layout = LayoutColumns(out contentWidth);

            g.Clear(BackColor);

            // Header
            Rectangle headerRect = new Rectangle(0, 0, areaWidth, headerHeight);
            using (SolidBrush hb = new SolidBrush(SystemColors.Control))
                g.FillRectangle(hb, headerRect);
            foreach (var ci in layout)
            {
                // Header text is inset by CellPadLeft and shifted by the scroll offset; a
                // separator is drawn at each column's right edge.
                Rectangle cr = new Rectangle(ci.X - hOffset + CellPadLeft, 0, ci.W - CellPadLeft - 2, headerHeight);
                TextRenderer.DrawText(g, ci.Col.HeaderText, Font, cr, SystemColors.ControlText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                using (Pen sp = new Pen(SystemColors.ControlDark))
                    g.DrawLine(sp, ci.X + ci.W - hOffset, 0, ci.X + ci.W - hOffset, headerHeight);
            }
            using (Pen sp = new Pen(SystemColors.ControlDark))
                g.DrawLine(sp, 0, headerHeight - 1, areaWidth, headerHeight - 1);

            // Rows
            int count = source != null ? source.Count : 0;
            int y = headerHeight;
            using (Pen gridPen = new Pen(Color.FromArgb(230, 230, 230)))
            using (Pen gridPenLight = new Pen(Color.FromArgb(238, 238, 238)))
            {
                // Rows are drawn until they run out or reach the bottom, so a partly visible last
                // row is drawn too; only these rows call GetRow.
                for (int row = topRow; row < count && y < areaHeight; row++)
                {
                    bool isSel = selected.Contains(row);
                    bool isHL = row == highlightIndex;
                    // Selection colour takes priority over the playhead highlight.
                    Color back = isSel ? SystemColors.Highlight : (isHL ? Color.LightGreen : BackColor);
                    Color fore = isSel ? SystemColors.HighlightText : ForeColor;

                    Rectangle rowRect = new Rectangle(0, y, areaWidth, rowHeight);
                    // Default-coloured rows need no fill because Clear already painted the
                    // background.
                    if (back != BackColor)
                        using (SolidBrush fb = new SolidBrush(back)) g.FillRectangle(fb, rowRect);

                    // A null row still gets its grid lines but no cell text.
                    PacketInfo p = source.GetRow(row);
                    if (p != null)
                    {
                        foreach (var ci in layout)
                        {
                            int cellX = ci.X - hOffset;
                            // Cells entirely left or right of the view are skipped.
                            if (cellX + ci.W < 0 || cellX > areaWidth) continue; // horizontal clip
                            Rectangle cr = new Rectangle(cellX + CellPadLeft, y, ci.W - CellPadLeft - 2, rowHeight);
                            string text = GetCellText(p, ci.Col.Name);
                            TextRenderer.DrawText(g, text, Font, cr, fore,
                                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        }
                    }
                    // Bottom grid line of the row, then lighter vertical separators at each column
                    // edge.
                    g.DrawLine(gridPen, 0, y + rowHeight - 1, areaWidth, y + rowHeight - 1);
                    foreach (var ci in layout)
                        g.DrawLine(gridPenLight, ci.X + ci.W - hOffset, y, ci.X + ci.W - hOffset, y + rowHeight);
                    y += rowHeight;
                }
            }

            // Scrollbar corner filler
            if (hscroll.Visible)
            {
                // Fills the square where the two scrollbars meet, which neither bar covers.
                Rectangle corner = new Rectangle(ClientSize.Width - vscroll.Width, ClientSize.Height - hscroll.Height, vscroll.Width, hscroll.Height);
                using (SolidBrush cb = new SolidBrush(SystemColors.Control))
                    g.FillRectangle(cb, corner);
            }
        }

        /// <summary>
        /// Maps a column Name to display text; unknown names give an empty string, ports of 0 or
        /// less show as "-", and times use a 24-hour clock with milliseconds.
        /// </summary>
        internal static string GetCellText(PacketInfo p, string col)
        {
            switch (col)
            {
                case "No":       return p.Number.ToString();
                case "Time":     return p.Timestamp.ToString("HH:mm:ss.fff");
                case "SrcIP":    return p.SourceIP ?? string.Empty;
                case "DstIP":    return p.DestinationIP ?? string.Empty;
                case "SrcPort":  return p.SourcePort > 0 ? p.SourcePort.ToString() : "-";
                case "DstPort":  return p.DestinationPort > 0 ? p.DestinationPort.ToString() : "-";
                case "Protocol": return p.Protocol ?? string.Empty;
                case "Length":   return p.Length.ToString();
                case "Info":     return p.Info ?? string.Empty;
            }
            return string.Empty;
        }

        // ---------- Low-latency updates ----------

        private void OnSourceCountChanged(object sender, EventArgs e)
        {
            ReloadData();
        }

        // ---------- Input ----------

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A notch is 120 delta units; one notch toward the user with 3 lines per notch gives
            // delta -3 rows. Non-positive line settings fall back to 3, and partial deltas under
            // 120 are dropped by the integer division.
            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0) lines = 3;
            int delta = -(e.Delta / 120) * lines;
            SetTopRow(topRow + delta);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claims the navigation keys so they reach OnKeyDown instead of moving focus to
            // another control.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                case Keys.PageUp: case Keys.PageDown:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int count = source != null ? source.Count : 0;
            if (count == 0) return;

            // Moves from the anchor, or from topRow when there is none; paging steps by the
            // visible row count (at least 1). Keyboard moves always select a single row.
            int anchor = anchorIndex >= 0 ? anchorIndex : topRow;
            int visible = Math.Max(1, VisibleRowCount);
            int newIndex = anchor;
            switch (e.KeyCode)
            {
                case Keys.Up:       newIndex = anchor - 1; break;
                case Keys.Down:     newIndex = anchor + 1; break;
                case Keys.PageUp:   newIndex = anchor - visible; break;
                case Keys.PageDown: newIndex = anchor + visible; break;
                case Keys.Home:     newIndex = 0; break;
                case Keys.End:      newIndex = count - 1; break;
                default: return;
            }
            // E.g. PageDown from anchor 95 with 20 visible in 100 rows clamps to 99.
            newIndex = Math.Min(Math.Max(0, newIndex), count - 1);
            SelectSingle(newIndex);
            EnsureVisible(newIndex);
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on click makes the arrow keys work afterwards.
            Focus();
            HitInfo hit = HitTest(e.Location);
            if (hit.RowIndex < 0) return;
            int row = hit.RowIndex;

            if (e.Button == MouseButtons.Right)
            {
                // Right-clicking inside an existing selection keeps it, so a context action can
                // apply to all selected rows.
                if (!selected.Contains(row)) SelectSingle(row);
                return;
            }

            if (e.Button != MouseButtons.Left) return;

            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;

            if (ctrl)
            {
                // Remove returns false when the row wasn't selected, which turns this into a
                // toggle.
                if (!selected.Remove(row)) selected.Add(row);
                anchorIndex = row;
                OnSelectionChanged();
            }
            else if (shift && anchorIndex >= 0)
            {
                // Replaces the selection with the inclusive range between anchor and row, e.g.
                // anchor 5 and row 2 select 2..5; the anchor stays put so repeated shift-clicks
                // pivot on the same row.
                selected.Clear();
                int from = Math.Min(anchorIndex, row), to = Math.Max(anchorIndex, row);
                for (int i = from; i <= to; i++) selected.Add(i);
                OnSelectionChanged();
            }
            else
            {
                SelectSingle(row);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            HitInfo hit = HitTest(e.Location);
            // Raised only over a row; ColumnName is null when the click lies to the right of the
            // last column.
            if (hit.RowIndex >= 0 && RowDoubleClick != null)
                RowDoubleClick(this, new PacketRowEventArgs { RowIndex = hit.RowIndex, ColumnName = hit.ColumnName });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            HitInfo hi = HitTest(e.Location);
            // HitTest gives -1 for the header and for the blank area below the last row alike, so
            // the header counts as row -3 here.
            int tipRow = e.Y < headerHeight ? -3 : hi.RowIndex;
            // The tooltip is reset only when the hovered cell changes, not on every pixel of
            // movement.
            if (tipRow == lastTipRow && hi.ColumnIndex == lastTipCol) return;
            lastTipRow = tipRow;
            lastTipCol = hi.ColumnIndex;

            string tip = null;
            // The header shows the column's own tooltip, and an Info cell shows the full info
            // text, which the cell may cut off with an ellipsis; anything else sets an empty
            // string, clearing the tip.
            if (tipRow == -3 && hi.ColumnIndex >= 0)
                tip = columns.FirstOrDefault(c => c.Name == hi.ColumnName)?.ToolTip;
            else if (hi.RowIndex >= 0 && hi.ColumnName == "Info")
            {
                var p = source?.GetRow(hi.RowIndex);
                if (p != null) tip = p.Info;
            }
            toolTip.SetToolTip(this, tip ?? string.Empty);
        }

        /// <summary>
        /// Also moves the anchor, so keyboard moves and later shift-clicks start from this row.
        /// </summary>
        private void SelectSingle(int row)
        {
            selected.Clear();
            selected.Add(row);
            anchorIndex = row;
            OnSelectionChanged();
        }

        private void OnSelectionChanged()
        {
            // A full repaint is used because a selection change can touch rows anywhere on screen.
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
    }

    public class PacketRowEventArgs : EventArgs
    {
        /// <summary>
        /// RowIndex comes from HitTest and is always a valid row when the event is raised;
        /// ColumnName may be null.
        /// </summary>
        public int RowIndex { get; set; }
        public string ColumnName { get; set; }
    }
}
