/*
 * Tells the user that a request for the same app is already being processed, filling its text from
 * the request, the app record and the alert configuration when the window loads. Unlike the denial
 * windows, it places no guard on closing: every close, whether from OK, technician mode or the
 * title bar, raises Closing, which calls Complete.
 */
using Mindscape.Raygun4Net;

namespace PelraRel
{
    /// <summary>
    /// Interaction logic for DuplicateRequestWindow.xaml
    /// </summary>
    public partial class DuplicateRequestWindow : AEModernWindow
    {
        private Request Request { get; set; }
        private QuaroMex.Entities.App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private System.Action OnTechnicianModePressed { get; set; }
        /// <summary>
        /// Takes no arguments and is called from Window_Closing, so it runs once for each close,
        /// including after OnTechnicianModePressed.
        /// </summary>
        private System.Action Complete { get; set; }

        public DuplicateRequestWindow(
            Request request,
            QuaroMex.Entities.App app,
            PelraRelConfig alertConfig,
            System.Action onTechnicianModePressed,
            System.Action complete)
        {
            this.Request = request;
            this.App = app;
            this.AlertConfig = alertConfig;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.Complete = complete;

            InitializeComponent();

            this.Loaded += Window_Loaded;
            this.Closing += Window_Closing;

			// Link clicks in the HTML override message go to the shared helper.
			htmlMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;
        }

        private const string MAIN_MESSAGE = "Duplicate Request - Already processing a request for:";
        /// <summary>
        /// {0} sits at the start, so ticket 4512 yields "Ticket #4512 has been opened and the issue
        /// is being tracked." followed by a blank line and then the rest; with no ticket the text
        /// starts at "Once".
        /// </summary>
        private const string SECONDARY_MESSAGE = "{0}Once the technical team has completed their evaluation, you will immediately be notified on this machine. If approved, you will be given the ability to re-launch or continue this process with elevated privileges.\n\nThank you for your patience!";
        private const string TICKET_MESSAGE = "Ticket #{0} has been opened and the issue is being tracked.\n\n";

		private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            txtMspName.Text = AlertConfig.mspName;
            txtMainMessage.Text = MAIN_MESSAGE;

            // The duplicate-request title override replaces MAIN_MESSAGE only when it is
            // non-empty.
            if (!string.IsNullOrEmpty(AlertConfig.duplicateRequestMessageTitleOverride))
            {
                txtMainMessage.Text = AlertConfig.duplicateRequestMessageTitleOverride;
            }

            // Null app fields fall back to "Unknown" or "n/a"; empty strings are shown unchanged.
            txtAppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            imgAppIcon.Source = ImageHelper.ToBitmapSource(App.iconImage);
            txtFileName.Text = App.fileName ?? "n/a";
            txtDescription.Text = App.fileDescription ?? "n/a";

            txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if ((this.Request.TicketingSystemInfo?.TicketIdDisplay) != null)
            {
                txtSecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, string.Format(TICKET_MESSAGE, this.Request.TicketingSystemInfo.TicketIdDisplay));
            }


            // An override hides the plain text and shows HTML, replacing the exact token
            // $TICKET_NUMBER with the ticket id or "n/a".
            if (!string.IsNullOrEmpty(AlertConfig.duplicateRequestMessageOverride))
            {
                var ticketNumber = this.Request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";
                txtSecondaryMessage.Visibility = System.Windows.Visibility.Collapsed;
                htmlMessage.Text = AlertConfig.duplicateRequestMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);

                htmlMessage.Visibility = System.Windows.Visibility.Visible;
            }
        }

		/// <summary>
		/// Reports completion on every close path, so the buttons below only need to call Close.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Complete();
        }

        private void BtnOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

		/// <summary>
		/// The technician-mode callback runs first; Close then raises Closing, which also calls
		/// Complete.
		/// </summary>
		private void TechnicianMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnTechnicianModePressed();
            Close();
        }
    }
}
