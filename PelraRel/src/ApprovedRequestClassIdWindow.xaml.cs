/*
 * Shows a one-time approval notice for a request and reports the outcome through delegates
 * supplied by the caller. On Loaded it first invokes the one-time-approval callback, then fills
 * the fields, and non-empty config overrides replace the default title and body. Closing is
 * cancelled until a button sets ButtonPressed, so the window ends only through OK, which passes
 * the request id to Complete, or through technician mode.
 */
using QuaroMex.Entities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelraRel
{
    public partial class ApprovedRequestClassIdWindow : AEModernWindow
    {
        /// <summary>
        /// Read by Window_Closing; each button sets it before Close so that its own close is not
        /// cancelled.
        /// </summary>
        private bool ButtonPressed = false;

        const string MAIN_MESSAGE = "Single Request Approved for:";
        /// <summary>
        /// {0} takes an empty string or a space plus TICKET_MESSAGE, e.g. ticket 42 gives "...ONLY.
        /// (Ticket #42)."
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was approved in this single instance ONLY.{0}";
        const string TICKET_MESSAGE = "(Ticket #{0}).";

        public ApprovedRequestClassIdWindow(Request request,
            App app,
            PelraRelConfig alertConfig,
            Action<App, Request> createOneTimeApproval,
            Action onTechnicianModePressed,
            Action<string> complete)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
            CreateOneTimeApproval = createOneTimeApproval;
            OnTechnicianModePressed = onTechnicianModePressed;
            Complete = complete;

            InitializeComponent();

            Loaded += new RoutedEventHandler(Window_Loaded);
            Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);
            htmlMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;
        }

        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action<App, Request> CreateOneTimeApproval { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CreateOneTimeApproval(App, Request);

            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;
            if (!string.IsNullOrEmpty(AlertConfig.requestApprovedOneTimeCLSIDMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.requestApprovedOneTimeCLSIDMessageTitleOverride;
            }

            // Only null triggers each fallback, so an empty UAC title is shown as is rather than
            // the product name.
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";
            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, string.Empty);

            // Only a null TicketingSystemInfo or a null id keeps the ticket-free text; an empty id
            // still adds "(Ticket #)."
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, $" {string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay)}");
            }

            // A non-empty override hides the plain text and the manual launch warning and shows
            // the override as HTML, replacing every $TICKET_NUMBER with the ticket id or "n/a".
            if (!string.IsNullOrEmpty(this.AlertConfig.requestApprovedOneTimeCLSIDMessageOverride))
            {
                var ticketNumber = Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = Visibility.Collapsed;
                txtManualLaunchWarning.Visibility = Visibility.Collapsed;
                htmlMessage.Text = this.AlertConfig.requestApprovedOneTimeCLSIDMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                htmlMessage.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!ButtonPressed)
            {
                e.Cancel = true;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = true;
            Complete(Request.Id);

            Close();
        }

        private void TechnicianMode_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = true;
            // Technician mode closes without calling Complete.
            OnTechnicianModePressed();
            Close();
        }
    }
}
