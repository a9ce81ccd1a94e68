using System;
using System.Windows.Forms;

namespace RalraRio
{
    /// <summary>
    /// Desktop view of the blocker: starts and stops it, and shows its state and what it reports
    /// through OnShowOnForm.
    /// </summary>
    internal class frmMain : Form
    {
        private readonly Label lblState = new Label() { Text = "Blocker stopped", Dock = DockStyle.Top };
        private readonly Button btnStart = new Button() { Text = "Start", Dock = DockStyle.Top };
        private readonly Button btnStop = new Button() { Text = "Stop", Dock = DockStyle.Top };
        private readonly TextBox txtLog = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        internal frmMain(ProcessBlocker processBlocker)
        {
            Text = "RalraRio";
            Width = 800;
            Height = 600;
            Controls.Add(txtLog);
            Controls.Add(btnStop);
            Controls.Add(btnStart);
            Controls.Add(lblState);

            processBlocker.OnShowOnForm += (sender, text) => BeginInvoke(new Action(() => txtLog.AppendText(text)));
            btnStart.Click += (sender, e) =>
            {
                btnStart.Enabled = false;
                processBlocker.Start();
                lblState.Text = "Blocker started";
            };
            btnStop.Click += (sender, e) => processBlocker.Stop();
        }
    }
}
