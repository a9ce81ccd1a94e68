/*
 * Shows a dialog that loads the ticket statuses for one ticket group, lets the user pick a status
 * and edit the subject and time entry notes, then sends a stop-time request through
 * core.UseCases.Ticketing. Window_Loaded fills the form and StopTimeButton_Click submits it. While
 * either one awaits the server, the loading overlay is shown and the stop button is disabled. A
 * failure in either becomes a Yes/No prompt, and Yes runs the timeStopped callback and closes as
 * if the stop had worked. Cancel and Escape close without running the callback.
 */
using PelneTia.Lib.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace PelneTia
{
    public partial class StopTimeConfirmationWindow : Window
    {
        private readonly Core core;
        private readonly TicketingConfig ticketingConfig;
        private readonly string ticketGroupId;
        private readonly string ticketSubject;
        private readonly string selectedStatusId;
        private readonly string timeEntryNotes;
        /// <summary>
        /// Run after a successful stop, or when the user chooses to leave after a failure; the
        /// caller learns the outcome only through this call.
        /// </summary>
        private readonly Action timeStopped;

        /// <summary>
        /// Read once in the constructor, so both the label text and the submit check use the config
        /// value as it was when the dialog opened.
        /// </summary>
        private readonly bool isStatusRequired;

        private const string ConnectionErrorMessage1 = "We couldn't connect with our services or the ticketing system. They could be having issues or your local internet connection could be down.\n\nWould you like to leave Technician Mode without stopping your time?";
        /// <summary>
        /// Appended after a server-supplied message so the same question still ends the prompt.
        /// </summary>
        private const string ConnectionErrorMessage2 = "\n\nWould you like to leave Technician Mode without stopping your time?";
        private const string ConnectionErrorTitle = "Connection or Server Problem";

        public StopTimeConfirmationWindow(Core core, TicketingConfig ticketingConfig, string ticketGroupId, string ticketSubject, string selectedStatusId, string timeEntryNotes, Action timeStopped)
        {
            this.core = core;
            this.ticketingConfig = ticketingConfig;
            this.ticketGroupId = ticketGroupId;
            this.ticketSubject = ticketSubject;
            this.selectedStatusId = selectedStatusId;
            this.timeEntryNotes = timeEntryNotes;
            this.timeStopped = timeStopped;

            this.isStatusRequired = ticketingConfig.IsStatusRequired;

            InitializeComponent();

            // Applied on SourceInitialized because that event is raised once the native window
            // handle exists.
            SourceInitialized += (_, __) => DialogChrome.Apply(this);
        }

        /// <summary>
        /// StartLoading and StopLoading must be paired around each await; otherwise the stop button
        /// stays disabled behind the overlay.
        /// </summary>
        private void StartLoading()
        {
            btnStopTime.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        private void StopLoading()
        {
            btnStopTime.IsEnabled = true;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LauncherPopupPlacement.AttachComboBoxDropDownFix(cboStatuses);

            StartLoading();

            TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;

            lblTitle.Text = "Optionally set a Ticket Status, " + textInfo.ToTitleCase(ticketingConfig.TicketSubjectAlias) + " and Time Entry Notes...";

            List<TicketStatus> statuses;

            try
            {
                statuses = await core.UseCases.Ticketing.GetTicketStatuses(ticketGroupId);
            }
            catch (Exception)
            {
                // Without statuses the form cannot be filled, so either answer closes the window;
                // only Yes reports the time as stopped.
                if (MessageBox.Show(this, ConnectionErrorMessage1, ConnectionErrorTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    timeStopped();
                    Close();
                    return;
                }

                Close();
                return;
            }

            // Placeholder at index 0 with a null Id. Choosing it means no status: the required
            // check rejects it, and otherwise TicketStatusId is sent as null.
            statuses.Insert(0, new TicketStatus { Id = null, Name = "Choose a status..." });

            cboStatuses.ItemsSource = statuses;
            cboStatuses.SelectedIndex = 0;

            // Pre-select the previously chosen status, if any.
            if (!string.IsNullOrWhiteSpace(selectedStatusId))
            {
                // Overrides the placeholder chosen by SelectedIndex = 0 with the status passed in
                // by the caller.
                cboStatuses.SelectedValue = selectedStatusId;
            }

            ConfigureStatusLabel();
            cboStatuses.IsEnabled = true;
            cboStatuses.Focus();

            lblTicketSubject.Text = "Ticket " + textInfo.ToTitleCase(ticketingConfig.TicketSubjectAlias) + " (Optional)";

            txtTicketSubject.Text = ticketSubject;
            txtTimeEntryNotes.Text = timeEntryNotes;

            StopLoading();
        }

        private void ConfigureStatusLabel()
        {
            lblTicketStatus.Text = "Ticket Status (" + (isStatusRequired ? "Required" : "Optional") + ")";
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void StopTimeButton_Click(object sender, RoutedEventArgs e)
        {
            TicketStatus selectedStatus = cboStatuses.SelectedItem as TicketStatus;

            if (isStatusRequired)
            {
                // Using selectedStatus?.Id catches both a null selection and the placeholder,
                // since both give a null Id.
                if (string.IsNullOrEmpty(selectedStatus?.Id))
                {
                    MessageBox.Show(this, "You must select a Status.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            string ticketStatusId = selectedStatus?.Id;
            // The locals hide the fields of the same name, so the prefilled values stay untouched.
            // Text that is only whitespace, such as "   ", is sent as null rather than as blanks.
            string timeEntryNotes = string.IsNullOrWhiteSpace(txtTimeEntryNotes.Text) ? null : txtTimeEntryNotes.Text;
            string ticketSubject = string.IsNullOrWhiteSpace(txtTicketSubject.Text) ? null : txtTicketSubject.Text;

            StartLoading();

            try
            {
                await core.UseCases.Ticketing.StopTime(new StopTimeRequest
                {
                    TicketStatusId = ticketStatusId,
                    TicketSubject = ticketSubject,
                    TimeEntryNotes = timeEntryNotes
                });
            }
            catch (Exception error)
            {
                string apiMessage = TryExtractApiMessage(error);

                // If the server answered with {"message":"Ticket closed"}, the prompt reads
                // "Ticket closed" followed by the question. Otherwise the generic connection text
                // is shown.
                if (MessageBox.Show(this, apiMessage is null ? ConnectionErrorMessage1 : apiMessage + ConnectionErrorMessage2, ConnectionErrorTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    timeStopped();
                    Close();
                }

                // After No the window stays open with the button enabled again, so the user can
                // change the fields and retry.
                StopLoading();
                return;
            }

            timeStopped();
            Close();
        }

        // Extracts a human-readable message from an API error response
        // ({ "message": "..." }). Returns null when the exception is not a WebException
        // with a readable JSON body, so the generic message is used instead.
        private static string TryExtractApiMessage(Exception error)
        {
            try
            {
                // Only a WebException carrying a response has a body to read; any other exception
                // returns null straight away.
                if (error is WebException webError && webError.Response != null)
                {
                    // Disposing the response releases the underlying connection once the body has
                    // been read.
                    using (WebResponse response = webError.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // A body that is not JSON, or not an object with a message member, throws
                        // here or yields null; both end in the null return.
                        dynamic result = JsonConvert.DeserializeObject(reader.ReadToEnd());
                        if (result?.message != null)
                        {
                            return (string)result.message;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore parsing errors - fall back to the generic message.
            }

            return null;
        }

    }
}
