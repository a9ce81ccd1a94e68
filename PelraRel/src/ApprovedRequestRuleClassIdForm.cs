/*
 * Shows a notice that a request was approved. Load fills the designer's labels from the App and
 * the config, and a non-empty message override replaces the plain secondary text with an HTML
 * label. The user cannot close the form until OK or the Technician Mode link is pressed. Each of
 * these sets a flag, runs its callback (Complete with the request id, or the technician action),
 * then closes the form. When the HTML label grows, the window height follows it, scaled for DPI,
 * and after a user resize the width is put back to the width captured on Load.
 */
using System;
using System.Windows.Forms;
using TalroNia;
using System.Diagnostics;
using System.Drawing;
using TheArtOfDev.HtmlRenderer.WinForms;
using TheArtOfDev.HtmlRenderer.Core;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using QuaroMex;
using QuaroMex.Entities;
using System.Windows.Interop;
using System.ComponentModel;
using Newtonsoft.Json;
using Cassia;

namespace PelraRel
{
    public partial class ApprovedRequestRuleClassIdForm : Form
    {
        /// <summary>
        /// Set only by the two click handlers; while it is false, FormClosing cancels every close,
        /// including the title-bar close box.
        /// </summary>
        private bool ButtonPressed;
        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private const string MAIN_MESSAGE = "Request Approved for:";
        private const string SECONDARY_MESSAGE = "Your request was approved and can be launched in the future without further approval.{0}";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";
        /// <summary>
        /// Captured at the end of Load so that ResizeEnd can restore it, letting only height
        /// changes stick.
        /// </summary>
        private int InitialWidth;
        
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }
        /// <summary>
        /// Replaced in Load by the label that GetHtmlLabel builds, so this first instance is never
        /// shown.
        /// </summary>
        private HtmlLabel HtmlMessage = new HtmlLabel();
        public ApprovedRequestRuleClassIdForm(Request request, App app, PelraRelConfig alertConfig, Action onTechnicianModePressed, Action<string> complete)
        {
            this.Request = request;
            this.App = app;
            this.AlertConfig = alertConfig;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.Complete = complete;
            InitializeComponent();
            this.FormClosing += ApprovedRequestRuleClassIdForm_FormClosing;
        }

        private void ApprovedRequestRuleClassIdForm_Load(object sender, EventArgs e)
        {

            // Handle formatted message
            this.HtmlMessage = this.GetHtmlLabel(this.SecondaryMessage, this.HtmlMessage_SizeChanged);
            // Added to the secondary panel at SecondaryMessage's position, but hidden unless a
            // message override is set below.
            this.pnlMessageSecondary.Controls.Add(this.HtmlMessage);

            this.MSPName.Text = this.AlertConfig.mspName;
            this.MainMessage.Text = MAIN_MESSAGE;
            // Only a non-null, non-empty title override replaces the default title.
            if(this.AlertConfig.requestApprovedRuleCLSIDMessageTitleOverride != null && this.AlertConfig.requestApprovedRuleCLSIDMessageTitleOverride != "")
            {
                this.MainMessage.Text = this.AlertConfig.requestApprovedRuleCLSIDMessageTitleOverride;
            }
            // Takes the first non-null of uacTitle and productName, otherwise "Unknown"; an empty
            // string is kept as it is.
            this.AppName.Text = this.App.uacTitle ?? this.App.productName ?? "Unknown";
            this.AppIcon.Image = this.App.iconImage;
            this.FileName.Text = this.App.fileName ?? "n/a";
            this.Description.Text = this.App.fileDescription ?? "n/a";
            // An empty suffix by default; with ticket id "123" the text ends "approval. (Ticket
            // #123).".
            this.SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if(this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                this.SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, this.Request?.TicketingSystemInfo?.TicketIdDisplay));
            }
            // The override replaces the secondary text and hides the manual-launch warning; every
            // "$TICKET_NUMBER" becomes the ticket id, or "n/a" when there is none.
            if (this.AlertConfig.requestApprovedRuleCLSIDMessageOverride != null && this.AlertConfig.requestApprovedRuleCLSIDMessageOverride != "")
            {
                string ticketMessage = "n/a";
                if (this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketMessage = this.Request.TicketingSystemInfo.TicketIdDisplay;
                }
                this.SecondaryMessage.Text = "";
                // Setting the text can change the label's height, which fires
                // HtmlMessage_SizeChanged and resizes the window.
                this.HtmlMessage.Text = this.AlertConfig.requestApprovedRuleCLSIDMessageOverride.Replace("$TICKET_NUMBER", ticketMessage);
                this.HtmlMessage.Visible = true;
                lblManualLaunchWarning.Visible = false;
                this.HtmlMessage.BringToFront();
            }
            this.InitialWidth = this.Size.Width;

            this.CenterToScreen();
        }

        public float GetDpiScalingFactor(Form form)
        {
            // Divides the window's DPI by the 96 baseline, so 144 DPI gives 1.5.
            return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            var htmlLabel = new HtmlLabel();
            htmlLabel.Location = targetLabel.Location;
            htmlLabel.Size = targetLabel.Size;
            htmlLabel.Margin = targetLabel.Margin;
            htmlLabel.Padding = targetLabel.Padding;
            // The placeholder's size is the minimum, and AutoSizeHeightOnly lets the label grow
            // only in height.
            htmlLabel.MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height);
            htmlLabel.AutoSizeHeightOnly = true;
            htmlLabel.BackColor = Color.Transparent;
            htmlLabel.Visible = false;
            htmlLabel.SizeChanged += SizeChangedAction;
            htmlLabel.LinkClicked += OnLinkClicked;
            return htmlLabel;
        }

        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
            var label = (HtmlLabel)sender;
            if (label.Text != null && label.Text != "")
            {
                float factor = GetDpiScalingFactor(this);
                // The new height is the label height plus 368 scaled; a 120-pixel label at factor
                // 1.5 gives 120 + 552 = 672, and the width is unchanged.
                this.Size = new System.Drawing.Size(this.Size.Width, label.Size.Height + (int)(368 * factor));
            }
        }

        private static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
            // A null or empty link is ignored and e.Handled stays false.
            if (e.Link != null && e.Link != "")
            {
                // Since we are running as system run this on the current users desktop
                ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
                e.Handled = true;
            }

        }

        private void ApprovedRequestRuleClassIdForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (ButtonPressed == false)
            {
                // Blocks every close that is not started by one of the two buttons.
                e.Cancel = true;
            }
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ButtonPressed = true;

            // ButtonPressed must already be true here, or the FormClosing handler would cancel
            // this Close.
            this.OnTechnicianModePressed();
            this.Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            this.ButtonPressed = true;

            this.Complete(this.Request.Id);
            this.Close();
        }

        private void ApprovedRequestRuleClassIdForm_ResizeEnd(object sender, EventArgs e)
        {
            // Keeps the user's new height but resets the width.
            this.Size = new Size(this.InitialWidth, this.Size.Height);
        }

    }
}
