/*
 * A drop-down list of capture devices, each drawn with a dot that turns green for about half a
 * second after its network interface's received-byte counter rises. A Forms timer, started once
 * the handle exists, calls Poll every 100 ms. Poll asks each InterfaceItem to advance its own
 * countdown and learns whether its green state flipped. Only flipped items are repainted: the
 * closed combo when the selected item flipped, and, while the list is open, each flipped item's
 * rectangle, found through user32 calls. Items that are not InterfaceItem are drawn as text with a
 * white dot.
 */
using SharpPcap.LibPcap;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PacketReplayApp
{
    /// <summary>
    /// キャプチャスレッドを一切起こさないアクティビティ表示付きデバイスコンボ。
    /// 100msごとに NIC の BytesReceived（OS カウンタ、負荷ゼロ）を差分取得し、
    /// 増えていたデバイスを緑丸で表示する。
    /// </summary>
    public class InterfaceComboBox : ComboBox
    {
        /// <summary>
        /// PollMs is a const, so this initializer gets 100 even though the constant is declared
        /// below.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = PollMs };  // たまに来るパケットも見逃さない

        private const int PollMs = 100;
        /// <summary>
        /// Passed to UpdateActivity on each poll; every new rise resets the countdown to 5, so
        /// steady traffic keeps the dot lit.
        /// </summary>
        private const int GreenTicks = 5;   // 0.5秒点灯

        public InterfaceComboBox()
        {
            timer.Tick += (s, e) => Poll();
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
            ItemHeight = 20;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The DesignMode check keeps the designer from polling, and the timer starts only once
            // a window handle exists.
            if (!DesignMode && timer != null) timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer?.Dispose();
            base.Dispose(disposing);
        }

        private void Poll()
        {
            if (Items.Count == 0) return;

            List<int> changed = null;
            for (int i = 0; i < Items.Count; i++)
            {
                // Every item is updated on each tick, changed or not, because the same call also
                // counts down the lit period.
                if (Items[i] is InterfaceItem item && item.UpdateActivity(GreenTicks))
                {
                    (changed ?? (changed = new List<int>())).Add(i);
                }
            }
            if (changed == null) return;

            // 選択中の項目が変わったときだけ本体を再描画
            if (changed.Contains(SelectedIndex)) Invalidate();

            // ドロップダウン表示中は、開いているリスト側の該当項目だけ再描画
            if (DroppedDown)
            {
                // cbSize must be set to the struct size before the call; hwndList is the open list
                // window, whose items are repainted below.
                var cbi = new COMBOBOXINFO { cbSize = Marshal.SizeOf(typeof(COMBOBOXINFO)) };
                if (GetComboBoxInfo(Handle, ref cbi) && cbi.hwndList != IntPtr.Zero)
                {
                    foreach (int i in changed) InvalidateDropDownItem(cbi.hwndList, i);
                }
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                // The as-cast gives null for other object types, in which case the dot stays white
                // and the text comes from ToString.
                var item = Items[e.Index] as InterfaceItem;
                const int dotSize = 11;
                int dx = e.Bounds.Left + 5;
                // Centres the dot vertically: with ItemHeight 20 and an 11 px dot, dy is Top + 4.
                int dy = e.Bounds.Top + (e.Bounds.Height - dotSize) / 2;

                using (var b = new SolidBrush(item != null && item.IsActive ? Color.LimeGreen : Color.White))
                {
                    e.Graphics.FillEllipse(b, dx, dy, dotSize, dotSize);
                }
                using (var p = new Pen(Color.Gray))
                {
                    e.Graphics.DrawEllipse(p, dx, dy, dotSize, dotSize);
                }

                string name = item != null ? item.Name : (Items[e.Index]?.ToString() ?? string.Empty);
                // Text starts 22 px in (5 px margin, 11 px dot, 6 px gap) and its width subtracts
                // the same 22 px, so it ends at the item's right edge and is cut with an ellipsis
                // if too long.
                var textRect = new Rectangle(dx + dotSize + 6, e.Bounds.Top,
                    e.Bounds.Width - (dotSize + 11), e.Bounds.Height);
                // NoPrefix keeps an ampersand in a device name from being turned into a mnemonic
                // underline.
                TextRenderer.DrawText(e.Graphics, name, Font, textRect, e.ForeColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            e.DrawFocusRectangle();
        }

        private void InvalidateDropDownItem(IntPtr listHwnd, int index)
        {
            var rect = new RECT();
            // LB_GETITEMRECT fills rect with that item's area in the list window. On LB_ERR
            // nothing is invalidated, and bErase false skips erasing the background before the
            // repaint.
            if (SendMessage(listHwnd, LB_GETITEMRECT, (IntPtr)index, ref rect) != LB_ERR)
            {
                InvalidateRect(listHwnd, ref rect, false);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left, top, right, bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct COMBOBOXINFO
        {
            public int cbSize;
            public RECT rcItem;
            public RECT rcButton;
            public int stateButton;
            public IntPtr hwndCombo;
            public IntPtr hwndItem;
            public IntPtr hwndList;
        }

        [DllImport("user32.dll")]
        private static extern bool GetComboBoxInfo(IntPtr hWnd, ref COMBOBOXINFO pcbi);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref RECT lParam);

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr hWnd, ref RECT lpRect, bool bErase);

        private const int LB_GETITEMRECT = 0x198;
        private const int LB_ERR = -1;
    }

    public class InterfaceItem
    {
        /// <summary>
        /// Remaining lit polls; zero means the dot is off.
        /// </summary>
        private int greenTicks;
        /// <summary>
        /// -1 means no counter reading has been taken yet.
        /// </summary>
        private long lastBytes = -1;

        public LibPcapLiveDevice Device { get; set; }
        public string Name { get; set; }
        public NetworkInterface Nic { get; set; }
        public bool IsActive => greenTicks > 0;

        /// <summary>親の1ポーリング相当ごとに呼ぶ。緑状態が変わったら true。</summary>
        public bool UpdateActivity(int greenTicksOnHit)
        {
            // Example with 5: a rise on call k sets 5 and returns true. Calls k+1 to k+4 count
            // down to 1 and return false. Call k+5 reaches 0 and returns true. A rise while lit
            // only resets the countdown and returns false.
            bool was = greenTicks > 0;
            if (greenTicks > 0) greenTicks--;

            if (Nic != null)
            {
                // A failure reading statistics is ignored, leaving the decrement above in place
                // and lastBytes unchanged.
                try
                {
                    long b = Nic.GetIPStatistics().BytesReceived;
                    if (lastBytes < 0)
                    {
                        lastBytes = b;  // 初回はベースラインのみ（起動直後の誤点灯防止）
                    }
                    else
                    {
                        // Only an increase lights the dot; a lower reading just becomes the new
                        // baseline.
                        if (b > lastBytes) greenTicks = greenTicksOnHit;
                        lastBytes = b;
                    }
                }
                catch { }
            }

            return (greenTicks > 0) != was;
        }

        public override string ToString() => Name;
    }
}
