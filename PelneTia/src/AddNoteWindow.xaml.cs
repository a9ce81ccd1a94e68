using System;
using System.Windows;

namespace PelneTia
{
    /// <summary>
    /// Adds a note to the ticket whose time runs in this session (TicketingUseCases.CreateNote).
    /// </summary>
    public partial class AddNoteWindow : Window
    {
        private readonly Core core;

        private const string ConnectionErrorMessage = "We couldn't connect with our services or the ticketing system. They could be having issues or your local internet connection could be down. Please try again later.";
        private const string ConnectionErrorTitle = "Connection or Server Problem";

        public AddNoteWindow(Core core)
        {
            this.core = core;

            InitializeComponent();
            SourceInitialized += (_, __) => DialogChrome.Apply(this);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void AddNoteButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNote.Text))
            {
                MessageBox.Show(this, "You must enter a note.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            btnAddNote.IsEnabled = false;
            try
            {
                await core.UseCases.Ticketing.CreateNote(txtNote.Text, chkPrivate.IsChecked.GetValueOrDefault());
            }
            catch (Exception)
            {
                MessageBox.Show(this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                btnAddNote.IsEnabled = true;
                return;
            }

            Close();
        }
    }
}
