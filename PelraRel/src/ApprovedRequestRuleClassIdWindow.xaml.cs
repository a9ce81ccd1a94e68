/*
 * Shows a notice that a request was approved for future launches and reports the outcome through
 * caller-supplied delegates. On Loaded it fills the fields from the app and config, and non-empty
 * overrides replace the default title and body; unlike ApprovedRequestClassIdWindow, no approval
 * callback runs here. Closing is cancelled until a button sets ButtonPressed, so the window ends
 * only through OK, which hands the request id to Complete, or through technician mode.
 */
using QuaroMex.Entities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelraRel
{
    public partial class ApprovedRequestRuleClassIdWindow : AEModernWindow
    {
        /// <summary>
        /// Checked by Window_Closing; set first in each button handler so that the following Close
        /// goes through.
        /// </summary>
        private bool ButtonPressed = false;

        const string MAIN_MESSAGE = "Request Approved for:";
        /// <summary>
        /// {0} is empty, or a space plus TICKET_MESSAGE when a ticket id exists, e.g. id 7 appends
        /// " (Ticket #7)."
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was approved and can be launched in the future without further approval.{0}";
        const string TICKET_MESSAGE = "(Ticket #{0}).";

        public ApprovedRequestRuleClassIdWindow(Request request,
            App app,
            PelraRelConfig alertConfig,
            Action onTechnicianModePressed,
            Action<string> complete)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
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
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;
            if (!string.IsNullOrEmpty(AlertConfig.requestApprovedRuleCLSIDMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.requestApprovedRuleCLSIDMessageTitleOverride;
            }

            // Falls back on null only: UAC title, then product name, then "Unknown".
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";
            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, string.Empty);

            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, $" {string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay)}");
            }
            // An override replaces both the plain text and the manual launch warning with HTML;
            // each $TICKET_NUMBER becomes the ticket id, or "n/a" when there is none.
            if (!string.IsNullOrEmpty(AlertConfig.requestApprovedRuleCLSIDMessageOverride))
            {
                var ticketNumber = Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = Visibility.Collapsed;
                txtManualLaunchWarning.Visibility = Visibility.Collapsed;
                htmlMessage.Text = AlertConfig.requestApprovedRuleCLSIDMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                htmlMessage.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!ButtonPressed)
            {
                // Any close not started by a button, e.g. the title bar close button, is
                // cancelled.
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
            OnTechnicianModePressed();
            Close();
        }
    }
}
