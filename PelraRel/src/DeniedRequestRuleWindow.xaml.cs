/*
 * Shows a notice that a request was denied by a standing rule, filling its text from the request,
 * the app record and the alert configuration when the window loads. The constructor stores the
 * inputs and callbacks, builds the XAML content, then hooks Loaded and Closing. The window refuses
 * to close until the OK or technician-mode button sets ButtonPressed, so each close goes through
 * exactly one of the Complete or OnTechnicianModePressed callbacks.
 */
using Mindscape.Raygun4Net;

namespace PelraRel
{
    /// <summary>
    /// Interaction logic for DeniedRequestRuleWindow.xaml
    /// </summary>
    public partial class DeniedRequestRuleWindow : AEModernWindow
    {
        /// <summary>
        /// Set by either button just before it calls Close; while it is false, Window_Closing
        /// cancels every close attempt, such as the title-bar close button.
        /// </summary>
        bool ButtonPressed;

        private Request Request { get; set; }
        private QuaroMex.Entities.App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private System.Action OnTechnicianModePressed { get; set; }
        /// <summary>
        /// Invoked by the OK button with the request's Id.
        /// </summary>
        private System.Action<string> Complete { get; set; }
        private System.Action<string> Cancel { get; set; }

        public DeniedRequestRuleWindow(
            Request request,
            QuaroMex.Entities.App app,
            PelraRelConfig alertConfig,
            System.Action onTechnicianModePressed,
            System.Action<string> complete,
            System.Action<string> cancel)
        {
            this.Request = request;
            this.App = app;
            this.AlertConfig = alertConfig;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.Complete = complete;
            this.Cancel = cancel;

            InitializeComponent();

            this.Loaded += Window_Loaded;
            this.Closing += Window_Closing;

            // Sends link clicks in the HTML override message to the shared helper.
            htmlMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;
        }

        private const string MAIN_MESSAGE = "Request Denied for:";
        /// <summary>
        /// {0} receives either an empty string or a space plus TICKET_MESSAGE, so ticket 4512
        /// yields "...cannot be launched in the future. (Ticket #4512)."
        /// </summary>
        private const string SECONDARY_MESSAGE = "Your request was denied and cannot be launched in the future.{0}";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";

		private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;

            if (!string.IsNullOrEmpty(AlertConfig.requestDeniedRuleMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.requestDeniedRuleMessageTitleOverride;
            }

            // Uses the UAC title, then the product name, then "Unknown" when both are null; an
            // empty string is not replaced.
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";

            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            // Only a null display id leaves the ticket suffix out; an empty id still appends "
            // (Ticket #)."
            if((this.Request.TicketingSystemInfo?.TicketIdDisplay) != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, this.Request.TicketingSystemInfo.TicketIdDisplay));
            }

            // A configured override hides the plain secondary text and shows HTML instead,
            // replacing the exact, case-sensitive token $TICKET_NUMBER with the ticket id or
            // "n/a".
            if (!string.IsNullOrEmpty(AlertConfig.requestDeniedRuleMessageOverride))
            {
                var ticketNumber = this.Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = System.Windows.Visibility.Collapsed;
                htmlMessage.Text = AlertConfig.requestDeniedRuleMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);

                htmlMessage.Visibility = System.Windows.Visibility.Visible;
            }

            // Visibility is only ever set to Visible here, so with no reason the element keeps the
            // state its XAML gives it.
            if (!string.IsNullOrEmpty(this.Request.DenialReason))
            {
                txtDenialReason.Text = "Reason: " + this.Request.DenialReason;
                txtDenialReason.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!ButtonPressed)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// ButtonPressed must be set before Close, or Window_Closing would cancel the close;
        /// Complete runs while the window is still open.
        /// </summary>
        private void BtnOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ButtonPressed = true;
            Complete(this.Request.Id);
            this.Close();
        }

		/// <summary>
		/// Same order as OK, but hands control to the technician-mode callback instead of reporting
		/// completion.
		/// </summary>
		private void TechnicianMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ButtonPressed = true;
            OnTechnicianModePressed();
            Close();
        }
    }
}
