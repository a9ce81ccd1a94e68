/*
 * Connects the launcher use case to this window. The constructor registers the window's panel,
 * dialog, visibility and shutdown methods as the use case's UI callbacks. The Loaded handler then
 * starts the use case's startup flow, and from that point the use case decides what is shown. The
 * offline challenge returns a task: an accepted code completes it with true, while cancelling or
 * starting a newer challenge completes it with false. Each rejected code starts a cooldown whose
 * length the use case picks from the failure count.
 */
using QuaroMex.Entities;
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PelneTia
{
    public partial class LauncherWindow : Window
    {
        /// <summary>
        /// Every input rule, validation step and cooldown length comes from core.UseCases.Launcher
        /// rather than from this window.
        /// </summary>
        private readonly Core core;

        /// <summary>
        /// Holds the pending result of the current offline challenge, and is replaced each time
        /// ShowOfflineChallengeAsync runs.
        /// </summary>
        private TaskCompletionSource<bool> _offlineCompletion;
        /// <summary>
        /// Validator supplied with the current challenge; SubmitOfflineResponse passes it the text
        /// box contents as they are.
        /// </summary>
        private Func<string, bool> _offlineValidate;
        /// <summary>
        /// While true, UpdateOfflineInputState keeps the Verify button disabled even for a complete
        /// code.
        /// </summary>
        private bool _offlineCooldownActive;
        /// <summary>
        /// ShowOfflineChallengeAsync does not reset this count, so it keeps growing across
        /// challenges for the life of the window.
        /// </summary>
        private int _offlineFailedAttempts;
        /// <summary>
        /// Created on the first cooldown and reused afterwards, so its Tick handler is attached
        /// only once.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _offlineCooldownTimer;

        public LauncherWindow(Core core)
        {
            this.core = core;

            // These bindings let the use case drive the UI; RunStartupAsync, started from the
            // Loaded handler, begins that flow.
            this.core.UseCases.Launcher.ConfigureUi(new LauncherUiBindings
            {
                ShowLoading                = ShowLoading,
                ShowQrPanel                = ShowScanPanel,
                ShowOfflineChallengeAsync  = ShowOfflineChallengeAsync,
                ShowErrorCannotCreateSession = ShowErrorCannotCreateSession,
                HideHost                   = HideHost,
                ShowHost                   = ShowHost,
                ShowOverlayModal           = ShowOverlayModal,
                RequestShutdown            = RequestShutdown,
                ShowRequestDenied          = ShowRequestDenied
            });

            InitializeComponent();
            // WPF does not raise PreviewTextInput for pasted text, so pastes are filtered by a
            // separate handler.
            DataObject.AddPastingHandler(
                this.OfflineResponseCodeTextBox,
                new DataObjectPastingEventHandler(OfflineResponseCodeTextBox_Pasting));
            this.Loaded += LauncherWindow_Loaded;

            // Apply the title-bar theme once the HWND exists.
            SourceInitialized += delegate { ApplySystemTitleBar(); };
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// This is async void, so an exception from RunStartupAsync is raised on the dispatcher
        /// instead of being observed here.
        /// </summary>
        private async void LauncherWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await core.UseCases.Launcher.RunStartupAsync();
        }

        private void ShowLoading()
        {
            this.LoadingPanel.Visibility = Visibility.Visible;
            this.ScanPanel.Visibility    = Visibility.Collapsed;
        }

        /// <summary>
        /// Null or empty bytes give no bitmap; in that case the session error box is shown and the
        /// panels stay as they were. On success the approval link is re-enabled so a new request
        /// can be sent.
        /// </summary>
        private void ShowScanPanel(byte[] qrImageBytes)
        {
            BitmapSource qrBitmapSource = BuildQrCodeBitmapSource(qrImageBytes);
            if (qrBitmapSource == null)
            {
                ShowErrorCannotCreateSession();
                return;
            }
            this.QrImage.Source = qrBitmapSource;
            this.OfflineControlsPanel.Visibility    = Visibility.Collapsed;
            this.RequestApprovalPrompt.Visibility   = Visibility.Visible;
            this.RequestApprovalLink.IsEnabled      = true;
            this.RequestApprovalStatus.Visibility   = Visibility.Collapsed;
            this.LoadingPanel.Visibility     = Visibility.Collapsed;
            this.ScanPanel.Visibility        = Visibility.Visible;
        }

        private Task<bool> ShowOfflineChallengeAsync(byte[] qrImageBytes, Func<string, bool> validateResponse)
        {
            // Completes any earlier challenge with false, so code awaiting an older task is not
            // left waiting forever.
            _offlineCompletion?.TrySetResult(false);

            this.QrImage.Source                   = BuildQrCodeBitmapSource(qrImageBytes);
            this.OfflineResponseCodeTextBox.Text  = string.Empty;
            ClearOfflineError();
            _offlineCooldownActive = false;
            _offlineCooldownTimer?.Stop();
            UpdateOfflineInputState();

            this.OfflineControlsPanel.Visibility    = Visibility.Visible;
            this.RequestApprovalPrompt.Visibility   = Visibility.Collapsed;
            this.RequestApprovalStatus.Visibility   = Visibility.Collapsed;
            this.LoadingPanel.Visibility            = Visibility.Collapsed;
            this.ScanPanel.Visibility               = Visibility.Visible;

            _offlineValidate       = validateResponse;
            _offlineCompletion     = new TaskCompletionSource<bool>();
            return _offlineCompletion.Task;
        }

        /// <summary>
        /// Rejects the whole input if any character fails the use case's check; for example, a
        /// composition of "x1" is blocked entirely when 'x' fails.
        /// </summary>
        private void OfflineResponseCodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char ch in e.Text)
            {
                if (!core.UseCases.Launcher.IsOfflineResponseCodeChar(ch))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Pastes with no Unicode text are cancelled. Text pastes are replaced by the sanitized
        /// string, so the box only receives what the use case keeps.
        /// </summary>
        private void OfflineResponseCodeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            string pastedText = (string)e.DataObject.GetData(DataFormats.UnicodeText);
            string sanitized = core.UseCases.Launcher.SanitizeOfflineResponseCode(pastedText);
            e.DataObject = new DataObject(DataFormats.UnicodeText, sanitized);
        }

        /// <summary>
        /// Any edit hides the last rejection message and re-evaluates whether Verify is enabled.
        /// </summary>
        private void OfflineResponseCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClearOfflineError();
            UpdateOfflineInputState();
        }

        private void OfflineResponseCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return submits only when Verify is enabled, so the completeness and cooldown checks
            // also apply to the keyboard.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (this.OfflineVerifyButton.IsEnabled)
                {
                    SubmitOfflineResponse();
                }
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelOfflineChallenge();
            }
        }

        /// <summary>
        /// The watermark shows only when the box is empty. Verify is enabled only for a complete
        /// code outside a cooldown, and is drawn at 0.4 opacity when disabled.
        /// </summary>
        private void UpdateOfflineInputState()
        {
            var txt = this.OfflineResponseCodeTextBox.Text;
            bool hasInput = txt.Length > 0;
            bool isValidComplete = core.UseCases.Launcher.IsOfflineResponseCodeComplete(txt);

            this.OfflineResponseWatermark.Visibility = hasInput ? Visibility.Collapsed : Visibility.Visible;
            bool enableButton = isValidComplete && !_offlineCooldownActive;
            this.OfflineVerifyButton.IsEnabled = enableButton;
            this.OfflineVerifyButton.Opacity   = enableButton ? 1.0 : 0.4;
        }

        private void OfflineVerifyButton_Click(object sender, RoutedEventArgs e)
        {
            SubmitOfflineResponse();
        }

        private void OfflineCancelLink_Click(object sender, MouseButtonEventArgs e)
        {
            CancelOfflineChallenge();
        }

        /// <summary>
        /// On success the scan panel is hidden before the task completes. On failure the error
        /// stays visible through the cooldown, because only a text change clears it.
        /// </summary>
        private void SubmitOfflineResponse()
        {
            bool valid = _offlineValidate(this.OfflineResponseCodeTextBox.Text);
            if (valid)
            {
                this.ScanPanel.Visibility = Visibility.Collapsed;
                _offlineCompletion.TrySetResult(true);
            }
            else
            {
                ShowOfflineError("Response code was not accepted. Please check the code and try again.");
                StartOfflineCooldown();
            }
        }

        private void StartOfflineCooldown()
        {
            // The count is raised before the duration is requested, so the first failure asks for
            // the cooldown of attempt 1.
            _offlineFailedAttempts++;
            _offlineCooldownActive = true;
            UpdateOfflineInputState();

            TimeSpan duration = core.UseCases.Launcher.GetOfflineRetryCooldown(_offlineFailedAttempts);

            if (_offlineCooldownTimer == null)
            {
                _offlineCooldownTimer = new System.Windows.Threading.DispatcherTimer();
                _offlineCooldownTimer.Tick += (_, __) =>
                {
                    // The timer stops itself on the first tick, so each cooldown ends once.
                    _offlineCooldownTimer.Stop();
                    _offlineCooldownActive = false;
                    UpdateOfflineInputState();
                };
            }
            // Stopping before setting the interval restarts the countdown from the full new
            // duration, even if a cooldown is already running.
            _offlineCooldownTimer.Stop();
            _offlineCooldownTimer.Interval = duration;
            _offlineCooldownTimer.Start();

        }

        private void CancelOfflineChallenge()
        {
            this.ScanPanel.Visibility = Visibility.Collapsed;
            // TrySetResult does nothing if the challenge has already completed.
            _offlineCompletion.TrySetResult(false);
        }

        private void ShowOfflineError(string message)
        {
            this.OfflineErrorText.Text = message;
            this.OfflineErrorText.Visibility = Visibility.Visible;
        }

        private void ClearOfflineError()
        {
            this.OfflineErrorText.Visibility = Visibility.Collapsed;
            this.OfflineErrorText.Text = string.Empty;
        }

        private static BitmapSource BuildQrCodeBitmapSource(byte[] pngBytes)
        {
            // Bail rather than decode an empty stream into a BitmapImage.
            if (pngBytes == null || pngBytes.Length == 0)
                return null;

            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(pngBytes))
            {
                bitmapImage.BeginInit();
                // OnLoad caching decodes the whole image during EndInit, so the stream can be
                // disposed right after. Freeze then makes the bitmap immutable and usable from
                // other threads.
                bitmapImage.CacheOption  = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
            }

            bitmapImage.Freeze();
            return bitmapImage;
        }

        private async void RequestApprovalLink_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration of the request so repeated clicks cannot send duplicate
            // requests.
            RequestApprovalLink.IsEnabled    = false;
            RequestApprovalStatus.Visibility = Visibility.Collapsed;
            try
            {
                PelneTia.Lib.Common.ApprovalRequestResult result
                    = await core.UseCases.Launcher.RequestApprovalAsync();
                // After a successful request the link stays disabled and the prompt is hidden;
                // ShowScanPanel is what re-enables the link.
                RequestApprovalPrompt.Visibility = Visibility.Collapsed;
                RequestApprovalStatus.Text = result.AlreadyAuthenticated
                    ? "Already approved."
                    : "Approval request sent. Waiting for approval from the mobile app.";
            }
            catch
            {
                // Any exception re-enables the link so the user can retry; the status line is
                // shown in both outcomes.
                RequestApprovalLink.IsEnabled = true;
                RequestApprovalStatus.Text = "Could not send the approval request. Try again or scan the QR code.";
            }
            RequestApprovalStatus.Visibility = Visibility.Visible;
        }

        private void ShowErrorCannotCreateSession()
        {
            MessageBox.Show(
                this,
                "Cannot create session right now, please try again.",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Hand
            );
        }

        private void ShowRequestDenied()
        {
            MessageBox.Show(
                this,
                "The Technician Mode request was denied.",
                "Technician Mode",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        private void HideHost()
        {
            this.Hide();
        }

        private void ShowHost()
        {
            this.Show();
        }

        /// <summary>
        /// ShowDialog blocks until the overlay closes, and then its CloseAction is handed back to
        /// the use case.
        /// </summary>
        private OverlayCloseAction ShowOverlayModal(TechnicianModeSession session)
        {
            var overlayWindow = new TechnicianOverlayWindow(core, session);
            overlayWindow.ShowDialog();

            return overlayWindow.CloseAction;
        }

        private void RequestShutdown(int exitCode)
        {
            System.Windows.Application.Current.Shutdown(exitCode);
        }


        private void ApplySystemTitleBar()
        {
            // The handle is zero until the source is initialized, which is why this runs from
            // SourceInitialized.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int useDark = AEModernTheme.AETheme.IsDarkMode ? 1 : 0;
            // Passes 1 or 0 as a 4-byte int, depending on AETheme.IsDarkMode; the HRESULT that
            // comes back is ignored.
            DwmSetWindowAttribute(hwnd, 20, ref useDark, 4);
        }

    }    
}
