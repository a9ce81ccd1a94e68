/*
 * Shows a fixed-size dialog for a denied request. The constructor stores the request, app details,
 * config and callbacks. Load fills the labels from the app and config, and can swap the plain red
 * secondary message for an HTML label placed over it that resizes the form as it grows. The form
 * cannot be closed until the OK button or the Technician Mode link sets ButtonPressed. OK reports
 * the request Id through Complete, and the link calls OnTechnicianModePressed.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;

namespace PelraRel
{
    public partial class DeniedRequestRuleForm : Form
    {
        const string MAIN_MESSAGE = "Request Denied for:";
        /// <summary>
        /// {0} receives either an empty string or a space plus TICKET_MESSAGE; with a display id of
        /// 42 the text ends "future. (Ticket #42).".
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was denied and cannot be launched in the future.{0}";
        const string TICKET_MESSAGE = "(Ticket #{0}).";
        /// <summary>
        /// Only the two click handlers set this; while it is false FormClosing cancels every close
        /// attempt, including the title-bar button.
        /// </summary>
        private bool ButtonPressed;
        /// <summary>
        /// Load replaces this instance with the one built by GetHtmlLabel, which is the one added
        /// to the form.
        /// </summary>
        TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel HtmlMessage = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel();

        private Request Request { get; set; }
        private QuaroMex.Entities.App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }
        private Action<string> Cancel { get; set; }

        public DeniedRequestRuleForm(Request request, QuaroMex.Entities.App app, PelraRelConfig alertConfig, Action onTechnicianModePressed, Action<string> complete, Action<string> cancel)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
            OnTechnicianModePressed = onTechnicianModePressed;
            Complete = complete;
            Cancel = cancel;
            InitializeComponent();
            FormClosing += DeniedRequestRuleForm_FormClosing;
        }

        private void DeniedRequestRuleForm_Load(object sender, EventArgs e)
        {
            // The HTML label copies SecondaryMessage's position and size and stays hidden unless a
            // message override is configured.
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged);
            pnlMessageSecondary.Controls.Add(HtmlMessage);
            MSPName.Text = AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;
            // A null or empty override leaves the default title in place.
            if (AlertConfig.requestDeniedRuleMessageTitleOverride != null && AlertConfig.requestDeniedRuleMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.requestDeniedRuleMessageTitleOverride;
            }
            // Falls back from the UAC title to the product name, then to "Unknown".
            AppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            AppIcon.Image = App.iconImage;
            FileName.Text = App.fileName ?? "n/a";
            Description.Text = App.fileDescription ?? "n/a";
            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay));
            }
            // A configured override replaces the plain message with HTML; $TICKET_NUMBER becomes
            // the display id or "n/a", and BringToFront draws it above the now-empty label.
            if (AlertConfig.requestDeniedRuleMessageOverride != null && AlertConfig.requestDeniedRuleMessageOverride != "")
            {
                string ticketNumber = "n/a";
                if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketNumber = Request.TicketingSystemInfo.TicketIdDisplay;
                }
                SecondaryMessage.Text = "";
                HtmlMessage.Text = AlertConfig.requestDeniedRuleMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                HtmlMessage.Visible = true;
                HtmlMessage.BringToFront();
            }
            // Centering runs after the content is set.
            CenterToScreen();
        }

        public float GetDpiScalingFactor(Form form)
        {
            // 96 DPI is the unscaled baseline, so a 144 DPI window gives 1.5.
            return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            // AutoSizeHeightOnly lets the label grow only in height, and MinimumSize keeps it from
            // shrinking below the label it covers.
            TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel htmlLabel = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel
            {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            htmlLabel.SizeChanged += SizeChangedAction;
            htmlLabel.LinkClicked += OnLinkClicked;
            return htmlLabel;
        }

        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
            TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel htmlLabel = (TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel)sender;
            if (htmlLabel.Text != null && htmlLabel.Text != "")
            {
                float scalingFactor = GetDpiScalingFactor(this);
                // Empty text is skipped, so size changes before the override is assigned leave the
                // form alone. Otherwise a label 80 high at factor 1.5 gives a form height of 80 +
                // 552 = 632.
                this.Size = new Size(Size.Width, htmlLabel.Size.Height + (int)(368 * scalingFactor));
            }
        }

        static void OnLinkClicked(object sender, TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs e)
        {
            if (e.Link != null && e.Link != "")
            {
                // Opens the link through rundll32's FileProtocolHandler in this process's session;
                // Handled stops the label's own link handling.
                TalroNia.ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
                e.Handled = true;
            }
        }

        private void DeniedRequestRuleForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ButtonPressed)
            {
                e.Cancel = true;
            }
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ButtonPressed = true;
            // ButtonPressed is set before Close so FormClosing lets this close through.
            OnTechnicianModePressed();
            Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            ButtonPressed = true;
            Complete(Request.Id);
            Close();
        }
    }
}
