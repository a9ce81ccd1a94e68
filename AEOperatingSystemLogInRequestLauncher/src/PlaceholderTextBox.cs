using System.Drawing;
using System.Windows.Forms;

namespace AEOperatingSystemLogInRequestLauncher
{
    /// <summary>
    /// A TextBox that shows grey cue text while it is empty.
    /// </summary>
    public class PlaceholderTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string placeholder;

        public string Placeholder
        {
            get => placeholder;
            set { placeholder = value; Invalidate(); }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && !string.IsNullOrEmpty(placeholder))
            {
                using (var graphics = CreateGraphics())
                {
                    TextRenderer.DrawText(graphics, placeholder, Font, ClientRectangle, SystemColors.GrayText, BackColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
