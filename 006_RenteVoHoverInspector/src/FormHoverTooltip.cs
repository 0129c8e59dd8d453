using System.Drawing;
using System.Windows.Forms;

namespace RenteVo.HoverInspector
{
    /// <summary>
    /// Окно подсказки без рамки и без фокуса: строки "Имя: Значение" (или только значения) рядом с
    /// курсором, в пределах рабочей области экрана
    /// </summary>
    internal sealed class FormHoverTooltip : Form
    {
        private readonly Label _text;

        public FormHoverTooltip()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = SystemColors.Info;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _text = new Label { AutoSize = true, ForeColor = SystemColors.InfoText };
            Controls.Add(_text);
        }

        /// <summary>
        /// The tooltip appears without taking focus from the window under the cursor.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void ShowTooltip(Point screenPoint, IReadOnlyList<KeyValuePair<string, string>> rows, HoverTooltipStyle style)
        {
            _text.Text = string.Join(Environment.NewLine, rows.Select(r => style.ShowPropertyNames ? r.Key + ": " + r.Value : r.Value));
            _text.Padding = new Padding(style.InnerPaddingPx);
            // OpacityPercent is on a 0–100 scale: 90 becomes 0.9.
            Opacity = style.OpacityPercent / 100.0;
            // The size is measured only after the text and padding are set, since placement
            // depends on it.
            var size = GetPreferredSize(Size.Empty);
            var area = Screen.FromPoint(screenPoint).WorkingArea;
            var gap = style.EdgeGapPx;
            // Справа снизу от курсора; не помещается - по другую сторону
            var x = screenPoint.X + gap + size.Width <= area.Right - gap ? screenPoint.X + gap : screenPoint.X - gap - size.Width;
            var y = screenPoint.Y + gap + size.Height <= area.Bottom - gap ? screenPoint.Y + gap : screenPoint.Y - gap - size.Height;
            // Only the left and top edges are clamped, which keeps a flipped tooltip inside the
            // work area.
            Location = new Point(Math.Max(area.Left + gap, x), Math.Max(area.Top + gap, y));
            // An already visible tooltip is only updated and moved.
            if (!Visible) Show();
        }

        public void HideTooltip()
        {
            if (Visible) Hide();
        }
    }
}
