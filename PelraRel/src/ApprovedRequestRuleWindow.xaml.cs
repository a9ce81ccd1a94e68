/*
 * Shows that a request was approved for future launches and lets the user try launching the app
 * now, cancel, or switch to technician mode, each through a delegate supplied by the caller. On
 * Loaded it fills the fields, and non-empty config overrides replace the default title and body.
 * Closing is cancelled until a button sets ButtonPressed, so every exit goes through one of the
 * three handlers, each of which calls its delegates before Close.
 */
using QuaroMex.Entities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelraRel
{
    public partial class ApprovedRequestRuleWindow : AEModernWindow
    {
        /// <summary>
        /// Read by Window_Closing; every handler sets it before Close so that close is not
        /// cancelled.
        /// </summary>
        private bool ButtonPressed = false;

        const string MAIN_MESSAGE = "Request Approved for:";
        /// <summary>
        /// {0} is empty or " (Ticket #id).", placed before the launch instructions, e.g. id 9 gives
        /// "...without further approval. (Ticket #9)." followed by the blank line.
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was approved and can be launched in the future without further approval.{0}\n\nTo try and launch it now, click 'OK'. If it doesn't launch, please launch it again manually.";
        const string TICKET_MESSAGE = "(Ticket #{0}).";

        public ApprovedRequestRuleWindow(Request request,
            App app,
            PelraRelConfig alertConfig,
            Action onTechnicianModePressed,
            Action<App> launchApp,
            Action<string> complete,
            Action<string> cancel)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
            OnTechnicianModePressed = onTechnicianModePressed;
            LaunchApp = launchApp;
            Complete = complete;
            Cancel = cancel;

            InitializeComponent();

            Loaded += new RoutedEventHandler(Window_Loaded);
            Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);
            htmlMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;
        }

        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<App> LaunchApp { get; set; }
        private Action<string> Complete { get; set; }
        private Action<string> Cancel { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;
            if (!string.IsNullOrEmpty(AlertConfig.requestApprovedRuleMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.requestApprovedRuleMessageTitleOverride;
            }

            // Null-only fallbacks: UAC title, then product name, then "Unknown".
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";
            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, string.Empty);

            // An empty but non-null id still appends the ticket sentence, as "(Ticket #)."
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, $" {string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay)}");
            }
            // Only the secondary text is hidden; the override is shown as HTML with every
            // $TICKET_NUMBER set to the ticket id, or "n/a" without one.
            if (!string.IsNullOrEmpty(this.AlertConfig.requestApprovedRuleMessageOverride))
            {
                var ticketNumber = Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = Visibility.Collapsed;
                htmlMessage.Text = this.AlertConfig.requestApprovedRuleMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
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
            // The launch is attempted before the request id is passed to Complete, then the window
            // closes.
            LaunchApp(App);
            Complete(Request.Id);

            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = true;
            // Cancel gets the request id instead of Complete, and no launch is attempted.
            Cancel(Request.Id);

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
