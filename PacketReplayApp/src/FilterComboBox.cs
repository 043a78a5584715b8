/*
 * Combines an editable, autocompleting ComboBox and a flat clear button into one control for a
 * filter field with a drop-down history. Edits in the inner combo and clicks on the clear button
 * are both re-raised as this control's TextChanged, with this control as sender, so listeners
 * watch a single source. SetHistory rebuilds the drop-down items while keeping whatever the user
 * has typed. The list items are owner-drawn as plain text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PacketReplayApp
{
    public class FilterComboBox : UserControl
    {
        private ComboBox comboBox;
        private Button btnClear;
        
        public string FilterText 
        { 
            get 
            {
                return comboBox.Text;
            }
            set 
            {
                comboBox.Text = value;
            }
        }
        
        /// <summary>
        /// Raised for inner combo text changes and for clear clicks, always with this control as
        /// sender. It is separate from the inherited event, which FilterText never triggers.
        /// </summary>
        public event EventHandler TextChanged;
        
        public FilterComboBox()
        {
            InitializeControls();
        }
        
        private void InitializeControls()
        {
            this.Height = 24;
            this.MinimumSize = new Size(80, 24);
            
            comboBox = new ComboBox();
            comboBox.Dock = DockStyle.Fill;
            comboBox.Font = new Font("BIZ UDゴシック", 9F);
            comboBox.DropDownStyle = ComboBoxStyle.DropDown;
            comboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            // Suggestions come only from Items, so autocomplete offers nothing until SetHistory
            // has filled the list.
            comboBox.AutoCompleteSource = AutoCompleteSource.ListItems;
            comboBox.TextChanged += (s, e) => TextChanged?.Invoke(this, e);
            // With OwnerDrawFixed the list is painted only by ComboBox_DrawItem, so that handler
            // must stay attached for items to show.
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.DrawItem += ComboBox_DrawItem;
            
            btnClear = new Button();
            btnClear.Text = "✕";
            btnClear.Dock = DockStyle.Right;
            btnClear.Width = 22;
            btnClear.Font = new Font("BIZ UDゴシック", 7F);
            btnClear.FlatStyle = FlatStyle.Flat;
            btnClear.FlatAppearance.BorderSize = 0;
            btnClear.Cursor = Cursors.Default;
            btnClear.TabStop = false;
            btnClear.BackColor = SystemColors.Control;
            btnClear.Click += BtnClear_Click;
            
            // The button is added after the combo, so it is docked first and takes the right 22
            // pixels; the fill-docked combo gets the rest.
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Controls.Add(comboBox);
            panel.Controls.Add(btnClear);
            
            this.Controls.Add(panel);
        }
        
        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index -1 arrives when there is no item to draw, and returning early avoids indexing
            // Items with -1.
            if (e.Index < 0) return;
            
            e.DrawBackground();
            string text = comboBox.Items[e.Index].ToString();
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            
            // Selected rows get the highlight fill here and highlight-text colour below, so the
            // text stays readable.
            if (isSelected)
            {
                e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
            }

            // FilterComboBox はフィルタ履歴なので文字だけ（状態表示なし）
            using (SolidBrush brush = new SolidBrush(isSelected ? SystemColors.HighlightText : SystemColors.WindowText))
            {
                // Text is inset 2 px from the left and 1 px from the top of the item bounds.
                e.Graphics.DrawString(
                    text, e.Font, brush,
                    new RectangleF(e.Bounds.X + 2, e.Bounds.Y + 1, e.Bounds.Width - 2, e.Bounds.Height - 1));
            }
            
            e.DrawFocusRectangle();
        }
        
        private void BtnClear_Click(object sender, EventArgs e)
        {
            // Changing Text from a non-empty value fires the forwarded inner event, and the
            // explicit raise below fires again. The explicit raise also fires when the box was
            // already empty, so handlers should tolerate repeated notifications.
            comboBox.Text = string.Empty;
            comboBox.Focus();
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Text is captured before Clear and written back afterward, so the user's current entry
        /// survives the rebuild. Blank or whitespace entries are skipped, and the given order is
        /// kept without removing duplicates.
        /// </summary>
        public void SetHistory(List<string> historyItems)
        {
            string currentText = comboBox.Text;
            comboBox.Items.Clear();
            foreach (string item in historyItems)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    comboBox.Items.Add(item);
                }
            }
            comboBox.Text = currentText;
        }
        
        /// <summary>
        /// Enables or disables both inner parts together while the container itself stays enabled.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            comboBox.Enabled = enabled;
            btnClear.Enabled = enabled;
        }
        
        /// <summary>
        /// Hides the inherited Font so that getting and setting reach only the inner combo; the
        /// clear button keeps its own smaller font.
        /// </summary>
        public new Font Font
        {
            get => comboBox.Font;
            set => comboBox.Font = value;
        }
    }
}
