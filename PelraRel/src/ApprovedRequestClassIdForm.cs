/*
 * Shows a notice that one request was approved for a single run of an app. On load it first calls
 * the supplied approval callback, then fills the labels from the app and config. If the config
 * holds a message override, an HTML label with the ticket number filled in replaces the plain
 * secondary text. The form cannot be closed until OK or the technician link is clicked: OK passes
 * the request id to the completion callback, and the link calls the technician callback. After the
 * user resizes the form, its width snaps back to the width recorded at load, while its height
 * follows the HTML label.
 */
using QuaroMex;
using QuaroMex.Entities;
using TalroNia;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRel
{
    public partial class ApprovedRequestClassIdForm : Form
    {
        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action<App, Request> CreateOneTimeApproval { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }

        /// <summary>
        /// Replaced in Load by the label that GetHtmlLabel builds, and that replacement is the one
        /// added to the panel.
        /// </summary>
        private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel HtmlMessage = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel();

        /// <summary>
        /// Gate checked by FormClosing; only the OK and technician handlers set it, and they do so
        /// before calling Close.
        /// </summary>
        private bool ButtonPressed = false;

        private const string MAIN_MESSAGE = "Single Request Approved for:";
        /// <summary>
        /// {0} is either empty or a space plus TICKET_MESSAGE, so ticket "123" gives "...ONLY.
        /// (Ticket #123).".
        /// </summary>
        private const string SECONDARY_MESSAGE = "Your request was approved in this single instance ONLY.{0}";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";

        /// <summary>
        /// Recorded at the end of Load and restored by ResizeEnd.
        /// </summary>
        private int InitialWidth;
        public ApprovedRequestClassIdForm(Request request, App app, PelraRelConfig alertConfig, Action<App, Request> createOneTimeApproval, Action onTechnicianModePressed, Action<string> complete)
        {
            this.Request = request;
            this.App = app;
            this.AlertConfig = alertConfig;
            this.CreateOneTimeApproval = createOneTimeApproval;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.Complete = complete;
            InitializeComponent();

            // Without this handler the flag check would never run and the window could be closed
            // freely.
            FormClosing += ApprovedRequestClassIdForm_FormClosing;
        }

        private void ApprovedRequestClassIdForm_Load(object sender, EventArgs e)
        {
            // Runs on load, before anything is shown or filled in.
            this.CreateOneTimeApproval(this.App, this.Request);

            // The HTML label takes SecondaryMessage's position and size so it can cover the same
            // spot; it stays hidden unless an override is applied.
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged);
            pnlMessageSecondary.Controls.Add(HtmlMessage);

            MSPName.Text = AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;

            // Check for Main Message override
            if (AlertConfig.requestApprovedOneTimeCLSIDMessageTitleOverride != null && AlertConfig.requestApprovedOneTimeCLSIDMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.requestApprovedOneTimeCLSIDMessageTitleOverride;
            }

            // Falls back from the UAC title to the product name, then to "Unknown".
            AppName.Text = this.App.uacTitle ?? this.App.productName ?? "Unknown";
            AppIcon.Image = this.App.iconImage;
            FileName.Text = this.App.fileName ?? "n/a";
            Description.Text = this.App.fileDescription ?? "n/a";
            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");

            if (this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, this.Request.TicketingSystemInfo.TicketIdDisplay));
            }

            // Check for message override
            if (AlertConfig.requestApprovedOneTimeCLSIDMessageOverride != null && AlertConfig.requestApprovedOneTimeCLSIDMessageOverride != "")
            {
                // The override is rendered as HTML, with "$TICKET_NUMBER" replaced by the ticket
                // id, or by "n/a" when there is no ticket.
                string ticketNumber = "n/a";

                if (this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketNumber = this.Request.TicketingSystemInfo.TicketIdDisplay;
                }

                // The plain message is blanked and the warning hidden, so only the HTML text
                // shows.
                SecondaryMessage.Text = "";
                HtmlMessage.Text = AlertConfig.requestApprovedOneTimeCLSIDMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                HtmlMessage.Visible = true;
                lblManualLaunchWarning.Visible = false;
                HtmlMessage.BringToFront();

            }

            // Taken after load, once the designer's client size is applied.
            InitialWidth = this.Size.Width;

            CenterToScreen();
        }

        public float GetDpiScalingFactor(Form form)
        {
            // 96 DPI counts as 100%, so 144 DPI gives a factor of 1.5.
            return (SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f);
        }

        private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel label = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel
            {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new System.Drawing.Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            label.SizeChanged += SizeChangedAction;
            label.LinkClicked += OnLinkClicked;
            return label;
        }

        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
            TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel htmlLabel = (TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel)sender;
            if (htmlLabel.Text != null && htmlLabel.Text != "")
            {
                var scale = GetDpiScalingFactor(this);
                // The form height becomes the label height plus 368 scaled: for example 100 + 368
                // × 1.5 = 652. An empty label leaves the size unchanged.
                Size = new System.Drawing.Size(this.Size.Width, htmlLabel.Size.Height + (int)(368 * scale));
            }
        }

        private static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
            if (e.Link != null && e.Link != "")
            {
                // Opens the link through rundll32's URL handler on the desktop of this process's
                // session; an empty link is left unhandled.
                TalroNia.ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
                e.Handled = true;
            }
        }

        private void ApprovedRequestClassIdForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ButtonPressed)
            {
                // Cancels every close attempt, including the title-bar button, until a button
                // handler sets the flag.
                e.Cancel = true;
            }
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ButtonPressed = true;
            OnTechnicianModePressed();
            Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            ButtonPressed = true;
            // The request id is reported before the form closes.
            Complete(this.Request.Id);
            Close();
        }

        private void ApprovedRequestClassIdForm_ResizeEnd(object sender, EventArgs e)
        {
            // Only the height keeps the user's resize; the width returns to InitialWidth.
            Size = new System.Drawing.Size(InitialWidth, Size.Height);
        }
    }
}
