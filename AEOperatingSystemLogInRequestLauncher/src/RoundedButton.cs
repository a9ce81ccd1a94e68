using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AEOperatingSystemLogInRequestLauncher
{
    /// <summary>
    /// A round button with its text (an arrow) in the middle; grey while disabled.
    /// </summary>
    public class RoundedButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Parent?.BackColor ?? BackColor);
            int diameter = System.Math.Min(Width, Height) - 1;
            var circle = new Rectangle((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
            using (var brush = new SolidBrush(Enabled ? Color.FromArgb(0x33, 0x33, 0x33) : Color.FromArgb(0xCC, 0xCC, 0xCC)))
            {
                graphics.FillEllipse(brush, circle);
            }
            TextRenderer.DrawText(graphics, Text, Font, circle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
