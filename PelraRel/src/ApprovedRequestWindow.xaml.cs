/*
 * Shows a single-instance approval for a request and offers to launch the app now, cancel, or
 * enter technician mode, each through a caller-supplied delegate. On Loaded it first invokes the
 * one-time-approval callback with the app and request, then fills the fields, and non-empty config
 * overrides replace the default title and body. Closing is cancelled until a button sets
 * ButtonPressed, so the window ends only through OK, Cancel or technician mode.
 */
using QuaroMex.Entities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelraRel
{
    public partial class ApprovedRequestWindow : AEModernWindow
    {
        private bool ButtonPressed = false;

        const string MAIN_MESSAGE = "Single Request Approved for:";
        /// <summary>
        /// {0} is filled with an empty string or " (Ticket #id).", so the ticket sentence sits
        /// before the blank line and the launch instructions.
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was approved in this single instance ONLY.{0}\n\nTo try and launch it now, click 'OK'. If it doesn't launch, please launch it again manually.";
        const string TICKET_MESSAGE = "(Ticket #{0}).";

        public ApprovedRequestWindow(Request request,
            App app,
            PelraRelConfig alertConfig,
            Action<App, Request> createOneTimeApproval,
            Action onTechnicianModePressed,
            Action<App> launchApp,
            Action<string> complete,
            Action<string> cancel)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
            CreateOneTimeApproval = createOneTimeApproval;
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
        private Action<App, Request> CreateOneTimeApproval { get; set; }
        private Action OnTechnicianModePressed { get; set; }
        private Action<App> LaunchApp { get; set; }
        private Action<string> Complete { get; set; }
        private Action<string> Cancel { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on each Loaded event before any field is set, so it has already been invoked
            // when the user sees the window, whichever button is pressed later.
            CreateOneTimeApproval(App, Request);

            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;
            if (!string.IsNullOrEmpty(AlertConfig.requestApprovedOneTimeMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.requestApprovedOneTimeMessageTitleOverride;
            }

            // Each ?? reacts to null only; an empty UAC title is shown rather than the product
            // name.
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";
            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, string.Empty);

            // A null TicketingSystemInfo or id keeps the text without a ticket; e.g. id 15 yields
            // "...ONLY. (Ticket #15)." before the instructions.
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, $" {string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay)}");
            }
            // The override replaces the secondary text with HTML, substituting every
            // $TICKET_NUMBER with the ticket id or "n/a".
            if (!string.IsNullOrEmpty(this.AlertConfig.requestApprovedOneTimeMessageOverride))
            {
                var ticketNumber = Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = Visibility.Collapsed;
                htmlMessage.Text = this.AlertConfig.requestApprovedOneTimeMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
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
            // LaunchApp runs before Complete gets the request id, so the launch attempt precedes
            // the completion report.
            LaunchApp(App);
            Complete(Request.Id);

            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed = true;
            // Cancel reports the request id without attempting a launch; the approval callback has
            // already run on load.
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
