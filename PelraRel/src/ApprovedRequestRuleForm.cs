/*
 * Shows a dialog saying a request was approved, filling its labels from the App, the Request and
 * config overrides during Load. When the config supplies a non-empty message override, an HTML
 * label laid over the secondary message replaces the plain text, and that label's size changes
 * drive the form's height. The form cancels every close until a button handler sets ButtonPressed.
 * Each handler runs its callbacks before calling Close. Resizing only changes the height, because
 * ResizeEnd restores the width captured at load.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using QuaroMex;
using QuaroMex.Entities;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TalroNia;
using TheArtOfDev.HtmlRenderer.WinForms;

namespace PelraRel
{
    public partial class ApprovedRequestRuleForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only by the three click handlers; while false, the FormClosing handler cancels any
        /// close, so the window's own close box does nothing.
        /// </summary>
        private bool ButtonPressed;
        private const string MAIN_MESSAGE = "Request Approved for:";
        /// <summary>
        /// {0} receives either an empty string or a space plus TICKET_MESSAGE, e.g. "...approval.
        /// (Ticket #42)."
        /// </summary>
        private const string SECONDARY_MESSAGE = "Your request was approved and can be launched in the future without further approval.{0}\n\nTo try and launch it now, click ‘OK’. If it doesn't launch, please launch it again manually.";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";
        private int InitialWidth;

        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<App> LaunchApp { get; set; }
        private Action<string> Complete { get; set; }
        private Action<string> Cancel { get; set; }

        /// <summary>
        /// Load replaces this with the label built by GetHtmlLabel; the initial instance is never
        /// added to the form.
        /// </summary>
        private HtmlLabel HtmlMessage = new HtmlLabel();

        public ApprovedRequestRuleForm(Request request, App app, PelraRelConfig alertConfig, Action onTechnicianModePressed, 
            Action<App> launchApp, Action<string> complete, Action<string> cancel) {

            Request = request;
            App = app;
            AlertConfig = alertConfig;
            OnTechnicianModePressed = onTechnicianModePressed;
            LaunchApp = launchApp;
            Complete = complete;
            Cancel = cancel;

            InitializeComponent();

            FormClosing += new FormClosingEventHandler(ApprovedRequestRuleForm_FormClosing);
        }

        private void ApprovedRequestRuleForm_Load(object sender, EventArgs e)
        {
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged);
            pnlMessageSecondary.Controls.Add(HtmlMessage);

            MSPName.Text = AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;
            if (AlertConfig.requestApprovedRuleMessageTitleOverride != null && AlertConfig.requestApprovedRuleMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.requestApprovedRuleMessageTitleOverride;      
            }

            // Null values fall through to the next choice, but an empty uacTitle is shown as it
            // is.
            AppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            AppIcon.Image = App.iconImage;
            FileName.Text = App.fileName ?? "n/a";
            Description.Text = App.fileDescription ?? "n/a";

            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay));
            }

            // The override wins over the plain text. $TICKET_NUMBER becomes the ticket display id
            // or "n/a", the plain label is emptied, and the HTML label is shown on top of it.
            if (AlertConfig.requestApprovedRuleMessageOverride != null && AlertConfig.requestApprovedRuleMessageOverride != "")
            {
                string ticketNumber = "n/a";
                if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketNumber = Request.TicketingSystemInfo.TicketIdDisplay;
                }

                SecondaryMessage.Text = "";
                HtmlMessage.Text = AlertConfig.requestApprovedRuleMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                HtmlMessage.Visible = true;
                HtmlMessage.BringToFront();
            }

            // Taken after layout so ResizeEnd can put the width back to this value.
            InitialWidth = Size.Width;
            CenterToScreen();
        }

        public float GetDpiScalingFactor(Form form)
        {
            // 96 DPI is the baseline, so a window at 144 DPI gives 1.5.
            return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        /// <summary>
        /// Copies the target label's location, size, margin and padding so the HTML label sits
        /// exactly over it. MinimumSize keeps it at least that size, while AutoSizeHeightOnly lets
        /// it grow downward only.
        /// </summary>
        private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            //
            // HTML Renderer: Used to render HTML that we display on the form.
            // 
            var htmlLabel = new HtmlLabel()
            {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new System.Drawing.Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = System.Drawing.Color.Transparent,
                Visible = false // Make invisible to start, might change based on message
            };

            htmlLabel.SizeChanged += SizeChangedAction;
            htmlLabel.LinkClicked += OnLinkClicked;

            return htmlLabel;
        }

        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
            HtmlLabel htmlLabel = (HtmlLabel)sender;
            // Size changes while the text is empty are ignored, so the designer height stays
            // unless override text is shown. For example, a 150px label gives a form height of 518
            // at 96 DPI, and 150 + 552 = 702 at 144 DPI.
            if (htmlLabel.Text != null && htmlLabel.Text != "")
            {
                float scalingFactor = GetDpiScalingFactor(this);
                Size = new System.Drawing.Size(Size.Width, htmlLabel.Size.Height + (int)(368 * scalingFactor));
            }
        }

        private static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
            // When a link is clicked, run in user context in interactive mode
            if (e.Link != null && e.Link != "")
            {
                // Opens the link through rundll32's FileProtocolHandler in this process's session;
                // null or empty links leave e.Handled untouched.
                ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
                e.Handled = true;
            }
        }

        private void ApprovedRequestRuleForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ButtonPressed)
            {
                e.Cancel = true;
            }
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // ButtonPressed must be set before Close, or the FormClosing handler cancels the
            // close.
            ButtonPressed = true;
            OnTechnicianModePressed();
            Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            ButtonPressed = true;
            // The app is launched first, then the request is reported complete by its id.
            LaunchApp(App);
            Complete(Request.Id);
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            ButtonPressed = true;
            // Only the request id is reported; the app is not launched.
            Cancel(Request.Id);
            Close();
        }

        private void ApprovedRequestRuleForm_ResizeEnd(object sender, EventArgs e)
        {
            // Keeps the user's new height but restores the width from load.
            Size = new System.Drawing.Size(InitialWidth, Size.Height);
        }
    }
}
