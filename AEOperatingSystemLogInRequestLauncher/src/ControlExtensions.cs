using System;
using System.Windows.Forms;

namespace AEOperatingSystemLogInRequestLauncher
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the code on the control's UI thread, waiting for it when called from another
        /// thread.
        /// </summary>
        public static void UIThread(this Control control, Action code)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(code);
            }
            else
            {
                code();
            }
        }
    }
}
