/*
 * Runs a just-in-time sign-in window that first asks a backend for an online request, shows it as
 * a QR code and polls its state until a final outcome. If no request can be created, it falls back
 * to an offline challenge QR code and checks a typed response code locally. Either successful path
 * ends in ReportAuthentication, which hands the attempt id to Core, and then the application
 * exits. Background workers do the network calls and marshal UI changes back through UIThread. The
 * _waitEnded flag lets the polling worker and the closing handler agree on which of them finishes
 * the wait.
 */
using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AEOperatingSystemLogInRequestLauncher
{
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Used both as the window title and as the caption of every message box.
        /// </summary>
        public const string OPERATING_SYSTEM_REQUEST_APP_NAME = "Just-in-Time Log In";
        /// <summary>
        /// Copied from the start parameters and sent back with every authentication report, online
        /// or offline.
        /// </summary>
        private readonly Guid attemptId;
        /// <summary>
        /// Embedded next to the request id in the online QR payload.
        /// </summary>
        private readonly string publicKey;
        private bool _isDomainLogInEnabled;
        /// <summary>
        /// Set on the UI thread once a request exists; stays null in the offline path, which makes
        /// the approval link a no-op.
        /// </summary>
        private string _requestId;
        /// <summary>
        /// Volatile because the UI thread sets it and the polling worker reads it.
        /// </summary>
        private volatile bool _isApprovalRequested;
        /// <summary>
        /// 0 while the wait is open; Interlocked.Exchange to 1 lets only the first of the polling
        /// worker and MainForm_FormClosing act on the end of the wait.
        /// </summary>
        private int _waitEnded;
        readonly BackgroundWorker _createRequestWorker = new BackgroundWorker();
        readonly BackgroundWorker _checkForRequestAuthenticationWorker = new BackgroundWorker();

        /// <summary>
        /// From the fourth wrong offline code on, the cooldown switches from 2 s to 2 min.
        /// </summary>
        private const int OFFLINE_COOLDOWN_ATTEMPT_THRESHOLD = 4;
        private const int OFFLINE_COOLDOWN_LONG_MS = 120000;
        private const int OFFLINE_COOLDOWN_SHORT_MS = 2000;

        /// <summary>
        /// Core is assigned before InitializeComponent so the catch block can log through it if
        /// building the controls fails.
        /// </summary>
        public MainForm(Core core, JitLogonStart parameters)
        {
            try
            {
                this.core = core;

                InitializeComponent();

                Text = OPERATING_SYSTEM_REQUEST_APP_NAME;

                _isDomainLogInEnabled = parameters.IsDomainLogInEnabled;
                attemptId = parameters.AttemptId;
                publicKey = parameters.PublicKey;
            }
            catch (Exception ex)
            {
                this.core.OperatingSystemLogInRequestLauncherLog.WriteLine("Error around internals: " + ex.GetType().FullName + " - " + ex.Message);
                this.core.OperatingSystemLogInRequestLauncherLog.WriteLine("Error around internals (stack trace): " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Wires both workers, shows the loading panel and starts request creation; the polling
        /// worker is only started from inside the creation worker.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            core.OperatingSystemLogInRequestLauncherLog.WriteLine("Method Called \"MainForm_Load\"");

            // Runs off the UI thread and picks one of three outcomes: online QR, offline
            // challenge, or an error message followed by exit.
            _createRequestWorker.DoWork += (o, args) =>
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("Before create request");
                string requestId = null;
                try
                {
                    // CreateRequest already catches and returns null, so a null here is what
                    // routes to the offline fallback.
                    requestId = CreateRequest();
                }
                catch (Exception)
                {
                    //Swallow exception
                }
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("After create request; Request ID: " + requestId);
                if (requestId != null)
                {
                    // Control changes and _requestId are set on the UI thread; polling starts
                    // after this call is issued.
                    this.UIThread(() =>
                    {
                        _requestId = requestId;
                        var qrCode = core.QrCodeRenderer.RenderToBitmap(new { requestId, publicKey });
                        ImageQRCode.Image = qrCode;
                        // The window grows from its designer size to fit the 360x328 QR panel.
                        ClientSize = new Size(360, 328);
                        pnlLoading.Visible = false;
                        PanelQRCode.Visible = true;
                        PanelQRCode.BringToFront();
                    });

                    _checkForRequestAuthenticationWorker.RunWorkerAsync(requestId);
                }
                else if (TryGenerateOfflineChallenge(out var challengeEnvelope))
                {
                    this.UIThread(() =>
                    {
                        // The offline panel is taller (412), so the window is re-centred after
                        // resizing.
                        ClientSize = new Size(360, 412);
                        CenterToScreen();
                        pnlLoading.Visible = false;
                        PanelQRCode.Visible = false;
                        ImageOfflineChallengeQRCode.Image = core.QrCodeRenderer.RenderToBitmap(
                            new
                            {
                                offlineChallenge = QuaroMex.Lib.OfflineChallengeResponse.EncodeOfflineChallengeData(challengeEnvelope)
                            });
                        LabelOfflineChallengeCode.Text = "Offline Response Code";
                        LabelOfflineChallengeError.Visible = false;
                        TextOfflineChallengeResponse.Text = string.Empty;
                        PanelOfflineChallenge.Visible = true;
                        PanelOfflineChallenge.BringToFront();
                    });

                }
                else
                {
                    MessageBox.Show(this, $"Can not create a Request. Domain Login enabled: {_isDomainLogInEnabled}", OPERATING_SYSTEM_REQUEST_APP_NAME);
                    Exit();
                }
            };

            // Polls the request once per second until it is expired or reaches authenticated,
            // authenticatedProcessed, denied or failed.
            _checkForRequestAuthenticationWorker.DoWork += (o, args) =>
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteTitleLine("Check for request authentication");
                var requestId = (string)args.Argument;
                OperatingSystemLogInRequest request = null;
                bool authenticated = false;
                bool authenticatedProcessed = false;
                bool denied = false;
                bool failed = false;
                // Starts true so that a lookup failing on the very first poll ends the loop at
                // once and is reported as cannot authenticate.
                bool expired = true;
                while (true)
                {
                    // After one good poll, a later failed lookup keeps the previous values, so the
                    // loop simply retries a second later.
                    try
                    {
                        request = core.OperatingSystemLogInRequests.GetById(requestId);
                        authenticated = request.State == "authenticated";
                        authenticatedProcessed = request.State == "authenticatedProcessed";
                        denied = request.State == "denied";
                        failed = request.State == "failed";
                        expired = request.Expired;
                    }
                    catch (Exception)
                    {
                        //Swallow exception
                    }
                    if (expired || authenticated || authenticatedProcessed || denied || failed)
                    {
                        core.OperatingSystemLogInRequestLauncherLog.WriteLine($"Expired: {expired}");
                        core.OperatingSystemLogInRequestLauncherLog.WriteLine($"Authenticated: {authenticated}");
                        core.OperatingSystemLogInRequestLauncherLog.WriteLine($"AuthenticatedProcessed: {authenticatedProcessed}");
                        core.OperatingSystemLogInRequestLauncherLog.WriteLine($"Denied: {denied}");
                        core.OperatingSystemLogInRequestLauncherLog.WriteLine($"Failed: {failed}");
                        break;
                    }
                    Thread.Sleep(1000);
                }
                // If the closing handler has already claimed the end of the wait, no result is
                // reported and no message is shown.
                if (Interlocked.Exchange(ref _waitEnded, 1) == 1)
                {
                    // The form closed while waiting; the request was already withdrawn there.
                    return;
                }
                if (authenticated || authenticatedProcessed)
                {
                    // request is non-null here, because both flags can only be true after a
                    // successful lookup.
                    ReportAuthentication(request.Id, false);
                }
                else if (denied)
                {
                    MessageBox.Show(this, "The Request was denied.", OPERATING_SYSTEM_REQUEST_APP_NAME);
                }
                else
                {
                    // An approval push that was sent but not answered is withdrawn before the
                    // failure message.
                    if (_isApprovalRequested)
                    {
                        WithdrawApprovalRequest(requestId);
                    }
                    MessageBox.Show(this, "Can not authenticate the Request.", OPERATING_SYSTEM_REQUEST_APP_NAME);
                }
                Exit();
            };
            pnlLoading.Visible = true;

            core.OperatingSystemLogInRequestLauncherLog.WriteLine(@"Do Work for ""_createRequestWorker""");
            _createRequestWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Asks the backend to push an approval prompt for the current request; the link is
        /// disabled until the background call returns.
        /// </summary>
        private void LinkRequestApproval_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            core.OperatingSystemLogInRequestLauncherLog.WriteTitleLine("Request approval (push to mobile app)");
            if (string.IsNullOrEmpty(_requestId))
            {
                return;
            }
            LinkRequestApproval.Enabled = false;
            // Set before the call succeeds, so closing or a failed wait will still try to
            // withdraw.
            _isApprovalRequested = true;

            var worker = new BackgroundWorker();
            worker.DoWork += (o, args) =>
            {
                try
                {
                    var result = core.OperatingSystemLogInRequests.RequestApproval(_requestId);
                    core.OperatingSystemLogInRequestLauncherLog.WriteLine($"Approval request id: {result.RequestId} (alreadyAuthenticated: {result.AlreadyAuthenticated})");
                    this.UIThread(() =>
                    {
                        // Without a retry text the link area becomes empty, so the label turns
                        // into plain status text.
                        ShowRequestApprovalStatus(result.AlreadyAuthenticated
                            ? "Already approved."
                            : "Approval request sent. Waiting for approval from the mobile app.");
                    });
                }
                catch (Exception ex)
                {
                    core.OperatingSystemLogInRequestLauncherLog.WriteLine("Error requesting approval: " + ex.GetType().FullName + " - " + ex.Message);
                    this.UIThread(() =>
                    {
                        // Passing Try again makes only those words clickable, so the user can send
                        // the push again.
                        ShowRequestApprovalStatus("Could not send the approval request. Try again.", "Try again");
                    });
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Best effort: a failed withdrawal is logged and otherwise ignored.
        /// </summary>
        private void WithdrawApprovalRequest(string requestId)
        {
            try
            {
                core.OperatingSystemLogInRequests.Withdraw(requestId);
            }
            catch (Exception ex)
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("Error withdrawing the approval request: " + ex.GetType().FullName + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Only a form with an approval push outstanding does extra work on close, and only if the
        /// polling worker has not already finished the wait.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_isApprovalRequested || Interlocked.Exchange(ref _waitEnded, 1) == 1)
            {
                return;
            }
            // The window is hidden first, then closing waits up to WITHDRAW_ON_CLOSE_TIMEOUT_MS
            // for the withdrawal before the form goes away.
            Hide();
            Task.Run(() => WithdrawApprovalRequest(_requestId)).Wait(WITHDRAW_ON_CLOSE_TIMEOUT_MS);
        }

        // When retryLinkText is given, that substring of the text becomes the (clickable) link target.
        private void ShowRequestApprovalStatus(string text, string retryLinkText = null)
        {
            // IndexOf places the link on the first occurrence of retryLinkText in text.
            LinkRequestApproval.Text = text;
            LinkRequestApproval.LinkArea = retryLinkText == null
                ? new LinkArea(0, 0)
                : new LinkArea(text.IndexOf(retryLinkText), retryLinkText.Length);
            LinkRequestApproval.Enabled = true;
        }

        private void Exit()
        {
            Application.Exit();
        }

        private const int WITHDRAW_ON_CLOSE_TIMEOUT_MS = 3000;

        private readonly Core core;

        // Offline response-code (challenge/response) fallback used when no QR request could be created.
        private string offlineChallengeResponsePlaintext;
        /// <summary>
        /// Counts every wrong code for the life of the form; it is never reset, so the long
        /// cooldown stays once reached.
        /// </summary>
        private int _offlineFailedAttempts;
        /// <summary>
        /// Blocks submission while true, even if the full code is typed.
        /// </summary>
        private bool _offlineCooldownActive;
        private System.Windows.Forms.Timer _offlineCooldownTimer;

        //Builds the first ("challenge") QR payload and remembers the response code the admin should read back.
        private bool TryGenerateOfflineChallenge(out string envelope)
        {
            // Returns false when the offline public key or the computer id is missing or when
            // generation throws; any of these makes MainForm_Load show the error and exit.
            envelope = null;
            try
            {
                var offlinePublicKeyBase64 = core.State.GetOfflinePublicKey();
                if (string.IsNullOrEmpty(offlinePublicKeyBase64))
                {
                    return false;
                }
                var computerId = core.State.GetComputerId();
                if (string.IsNullOrEmpty(computerId))
                {
                    return false;
                }
                var (challenge, plaintext) = Lib.OfflineJitAdminFlow.GenerateChallenge(computerId, offlinePublicKeyBase64);
                envelope = challenge;
                // The expected response is kept only in memory and is compared in
                // ButtonOfflineChallengeSubmit_Click.
                offlineChallengeResponsePlaintext = plaintext;
                return true;
            }
            catch (Exception ex)
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("Offline challenge unavailable: " + ex.GetType().FullName + " - " + ex.Message);
                return false;
            }
        }

        // Thin grey border around the code entry panel.
        private void PanelCodeEntry_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(0xCC, 0xCC, 0xCC), 1))
            {
                // Width and height are reduced by one because a one-pixel pen outline covers one
                // pixel more than the given size.
                e.Graphics.DrawRectangle(pen, 0, 0, PanelCodeEntry.Width - 1, PanelCodeEntry.Height - 1);
            }
        }

        // The submit button is enabled only once exactly one full 8-character code is entered.
        private void TextOfflineChallengeResponse_TextChanged(object sender, EventArgs e)
        {
            // MaxLength comes from the library's response code length, so complete means the box
            // is full.
            bool complete = TextOfflineChallengeResponse.Text.Length == TextOfflineChallengeResponse.MaxLength;
            ButtonOfflineChallengeSubmit.Enabled = complete && !_offlineCooldownActive;
        }

        // Pressing Enter submits the code, same as clicking the arrow button.
        private void TextOfflineChallengeResponse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true; // avoid the ding
                // The click handler checks Enabled itself, so Enter during a cooldown or with a
                // short code does nothing.
                ButtonOfflineChallengeSubmit_Click(sender, EventArgs.Empty);
            }
        }

        private async void ButtonOfflineChallengeSubmit_Click(object sender, EventArgs e)
        {
            // Guards the Enter key path, which bypasses the button's own enabled state.
            if (!ButtonOfflineChallengeSubmit.Enabled)
            {
                return;
            }

            if (Lib.OfflineJitAdminFlow.ValidateResponse(offlineChallengeResponsePlaintext, TextOfflineChallengeResponse.Text))
            {
                ButtonOfflineChallengeSubmit.Enabled = false;
                // An offline success has no server request, so a fresh GUID stands in as the
                // request id and the report is flagged offline; it runs off the UI thread and the
                // app exits even if the report fails.
                await Task.Run(() => ReportAuthentication(Guid.NewGuid().ToString(), true));
                Exit();
                return;
            }

            LabelOfflineChallengeError.Text = "Response code was not accepted.";
            LabelOfflineChallengeError.Visible = true;
            StartOfflineCooldown();
        }

        // Cooldown after a wrong code: a short pause at first, a longer one from the fourth miss on.
        private void StartOfflineCooldown()
        {
            // Example: misses 1 to 3 give a 2000 ms pause, miss 4 and later give 120000 ms.
            _offlineFailedAttempts++;
            _offlineCooldownActive = true;
            ButtonOfflineChallengeSubmit.Enabled = false;
            int delay = _offlineFailedAttempts >= OFFLINE_COOLDOWN_ATTEMPT_THRESHOLD
                ? OFFLINE_COOLDOWN_LONG_MS
                : OFFLINE_COOLDOWN_SHORT_MS;

            // One timer is created lazily and reused; its Tick stops it, clears the cooldown and
            // re-enables submit only if the box is still full.
            if (_offlineCooldownTimer == null)
            {
                _offlineCooldownTimer = new System.Windows.Forms.Timer();
                _offlineCooldownTimer.Tick += (s, a) =>
                {
                    _offlineCooldownTimer.Stop();
                    _offlineCooldownActive = false;
                    ButtonOfflineChallengeSubmit.Enabled =
                        TextOfflineChallengeResponse.Text.Length == TextOfflineChallengeResponse.MaxLength;
                };
            }
            // Stop before setting Interval so a new miss restarts the full delay rather than
            // continuing an old one.
            _offlineCooldownTimer.Stop();
            _offlineCooldownTimer.Interval = delay;
            _offlineCooldownTimer.Start();
        }

        /// <summary>
        /// Called from worker threads, so a failure message is marshalled to the UI thread; a false
        /// return from Core is treated the same as an exception.
        /// </summary>
        private void ReportAuthentication(string requestId, bool offline)
        {
            try
            {
                JitLogonAuthentication jitLogonAuthentication = new JitLogonAuthentication
                {
                    AttemptId = attemptId,
                    RequestId = requestId,
                    Offline = offline,
                };
                if (!core.ReportJitAuthentication(jitLogonAuthentication))
                {
                    throw new InvalidOperationException("JIT authentication was not accepted.");
                }
            }
            catch (Exception ex)
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("JIT authentication could not be delivered (" + ex.GetType().Name + ").");
                this.UIThread(() =>
                {
                    MessageBox.Show(this, "Just-in-Time Log In could not be completed. Please try again.", OPERATING_SYSTEM_REQUEST_APP_NAME);
                });
            }
        }

        /// <summary>
        /// Returns the new request id, or null after logging when group lookup or creation throws.
        /// </summary>
        private string CreateRequest()
        {
            core.OperatingSystemLogInRequestLauncherLog.WriteTitleLine("Create request");
            try
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("localGroups: " + string.Join(" ", GetAllLocalGroups()));
                // The group list is read a second time here, so the logged list and the sent list
                // come from separate queries.
                var request = core.OperatingSystemLogInRequests.Create(GetAllLocalGroups(), _isDomainLogInEnabled, core.OperatingSystemLogInRequestLauncherLog.WriteLine);
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("Request Id: " + request.Id);
                return request.Id;
            }
            catch (Exception ex)
            {
                core.OperatingSystemLogInRequestLauncherLog.WriteLine("Error Making Request: " + ex.GetType().FullName + " - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists local machine groups and excludes only the built-in Users group; groups whose SID
        /// cannot be read are kept.
        /// </summary>
        private List<string> GetAllLocalGroups()
        {
            var groupNames = new List<string>();
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                using (var filter = new GroupPrincipal(context))
                {
                    using (var search = new PrincipalSearcher(filter))
                    {
                        foreach (var match in search.FindAll())
                        {
                            // Each result is disposed after its name and SID have been read.
                            using (var groupMatch = (GroupPrincipal)match)
                            {
                                SecurityIdentifier sid;
                                try
                                {
                                    // Can throw (e.g. SidTypeUnknown/"not applicable" on some lookup-resolved
                                    // principals). Fail safe: an unidentifiable group is treated as
                                    // privileged (not the well-known Users group) and included.
                                    sid = groupMatch.Sid;
                                }
                                catch (Exception ex)
                                {
                                    core.OperatingSystemLogInRequestLauncherLog.WriteLine("Could not read SID for local group \"" + groupMatch.Name + "\": " + ex.Message);
                                    sid = null;
                                }

                                // A null SID skips the well-known check and the group is added.
                                if (sid == null || !sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
                                {
                                    groupNames.Add(groupMatch.Name);
                                }
                            }
                        }
                        // Returning inside the using blocks still disposes the searcher, filter
                        // and context after the list is built.
                        return groupNames;
                    }
                }
            }
        }

        /// <summary>
        /// components stays null in this form, so only the base class disposal does work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The three panels all sit at 0,0 and are switched by Visible and BringToFront; the
        /// 211x211 client size is only the initial size before MainForm_Load resizes it.
        /// </summary>
        private void InitializeComponent()
        {
            pnlLoading = new System.Windows.Forms.Panel();
            label3 = new System.Windows.Forms.Label();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            PanelQRCode = new System.Windows.Forms.Panel();
            LabelOnlineQRTitle = new System.Windows.Forms.Label();
            LabelOnlineQRSubtitle = new System.Windows.Forms.Label();
            ImageQRCode = new System.Windows.Forms.PictureBox();
            LabelScanToAuthenticate = new System.Windows.Forms.Label();
            LabelScanSubtitle = new System.Windows.Forms.Label();
            PanelOfflineChallenge = new System.Windows.Forms.Panel();
            ImageOfflineChallengeQRCode = new System.Windows.Forms.PictureBox();
            LabelOfflineChallengeInstructions = new System.Windows.Forms.Label();
            LabelOfflineChallengeCode = new System.Windows.Forms.Label();
            PanelCodeEntry = new System.Windows.Forms.Panel();
            TextOfflineChallengeResponse = new PlaceholderTextBox();
            LabelOfflineChallengeError = new System.Windows.Forms.Label();
            ButtonOfflineChallengeSubmit = new RoundedButton();
            LinkRequestApproval = new System.Windows.Forms.LinkLabel();
            pnlLoading.SuspendLayout();
            PanelQRCode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(ImageQRCode)).BeginInit();
            PanelOfflineChallenge.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(ImageOfflineChallengeQRCode)).BeginInit();
            SuspendLayout();
            // 
            // pnlLoading
            // 
            pnlLoading.Controls.Add(label3);
            pnlLoading.Controls.Add(progressBar1);
            pnlLoading.Location = new System.Drawing.Point(0, 0);
            pnlLoading.Name = "pnlLoading";
            pnlLoading.Size = new System.Drawing.Size(310, 313);
            pnlLoading.TabIndex = 5;
            pnlLoading.Visible = false;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.ForeColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            label3.Location = new System.Drawing.Point(71, 68);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(70, 13);
            label3.TabIndex = 1;
            label3.Text = "Please wait...";
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(12, 93);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(287, 23);
            progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            progressBar1.TabIndex = 0;
            // 
            // PanelQRCode
            // 
            PanelQRCode.Controls.Add(LabelOnlineQRTitle);
            PanelQRCode.Controls.Add(LabelOnlineQRSubtitle);
            PanelQRCode.Controls.Add(ImageQRCode);
            PanelQRCode.Controls.Add(LinkRequestApproval);
            PanelQRCode.Location = new System.Drawing.Point(0, 0);
            PanelQRCode.Name = "PanelQRCode";
            PanelQRCode.Size = new System.Drawing.Size(360, 328);
            PanelQRCode.TabIndex = 6;
            PanelQRCode.Visible = false;
            // 
            // LabelOnlineQRTitle (title inside the panel, mirroring LabelScanToAuthenticate)
            //
            LabelOnlineQRTitle.AutoSize = false;
            LabelOnlineQRTitle.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 11F, System.Drawing.FontStyle.Bold);
            LabelOnlineQRTitle.ForeColor = System.Drawing.Color.FromArgb(0x33, 0x33, 0x33);
            LabelOnlineQRTitle.Location = new System.Drawing.Point(0, 12);
            LabelOnlineQRTitle.Name = "LabelOnlineQRTitle";
            LabelOnlineQRTitle.Size = new System.Drawing.Size(360, 22);
            LabelOnlineQRTitle.TabIndex = 1;
            LabelOnlineQRTitle.Text = "Scan to authenticate";
            LabelOnlineQRTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // LabelOnlineQRSubtitle
            //
            LabelOnlineQRSubtitle.AutoSize = false;
            LabelOnlineQRSubtitle.ForeColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LabelOnlineQRSubtitle.Location = new System.Drawing.Point(0, 38);
            LabelOnlineQRSubtitle.Name = "LabelOnlineQRSubtitle";
            LabelOnlineQRSubtitle.Size = new System.Drawing.Size(360, 16);
            LabelOnlineQRSubtitle.TabIndex = 2;
            LabelOnlineQRSubtitle.Text = "Scan with the ValnoRio mobile app.";
            LabelOnlineQRSubtitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ImageQRCode
            // 
            ImageQRCode.Location = new System.Drawing.Point(70, 66);
            ImageQRCode.Name = "ImageQRCode";
            ImageQRCode.Size = new System.Drawing.Size(220, 220);
            ImageQRCode.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            ImageQRCode.TabIndex = 0;
            ImageQRCode.TabStop = false;
            // 
            // LinkRequestApproval
            //
            LinkRequestApproval.ActiveLinkColor = System.Drawing.Color.FromArgb(0x33, 0x33, 0x33);
            LinkRequestApproval.DisabledLinkColor = System.Drawing.Color.FromArgb(0xAA, 0xAA, 0xAA);
            LinkRequestApproval.ForeColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LinkRequestApproval.LinkColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LinkRequestApproval.VisitedLinkColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LinkRequestApproval.Location = new System.Drawing.Point(12, 296);
            LinkRequestApproval.Name = "LinkRequestApproval";
            LinkRequestApproval.Size = new System.Drawing.Size(336, 18);
            LinkRequestApproval.TabIndex = 3;
            LinkRequestApproval.TabStop = true;
            LinkRequestApproval.Text = "Send an approval request to the mobile app";
            LinkRequestApproval.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            LinkRequestApproval.LinkClicked += LinkRequestApproval_LinkClicked;
            // 
            // PanelOfflineChallenge
            // Shown when no online request could be created (e.g. no internet): display the first QR code and a
            // code entry to enter the admin-provided response code.
            //
            PanelOfflineChallenge.Controls.Add(LabelScanToAuthenticate);
            PanelOfflineChallenge.Controls.Add(LabelScanSubtitle);
            PanelOfflineChallenge.Controls.Add(ImageOfflineChallengeQRCode);
            PanelOfflineChallenge.Controls.Add(LabelOfflineChallengeInstructions);
            PanelOfflineChallenge.Controls.Add(LabelOfflineChallengeCode);
            PanelOfflineChallenge.Controls.Add(PanelCodeEntry);
            PanelOfflineChallenge.Controls.Add(LabelOfflineChallengeError);
            PanelOfflineChallenge.Location = new System.Drawing.Point(0, 0);
            PanelOfflineChallenge.Name = "PanelOfflineChallenge";
            PanelOfflineChallenge.Size = new System.Drawing.Size(360, 412);
            PanelOfflineChallenge.TabIndex = 7;
            PanelOfflineChallenge.Visible = false;
            //
            // LabelScanToAuthenticate
            //
            LabelScanToAuthenticate.AutoSize = false;
            LabelScanToAuthenticate.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 11F, System.Drawing.FontStyle.Bold);
            LabelScanToAuthenticate.ForeColor = System.Drawing.Color.FromArgb(0x33, 0x33, 0x33);
            LabelScanToAuthenticate.Location = new System.Drawing.Point(0, 12);
            LabelScanToAuthenticate.Name = "LabelScanToAuthenticate";
            LabelScanToAuthenticate.Size = new System.Drawing.Size(360, 22);
            LabelScanToAuthenticate.TabIndex = 9;
            LabelScanToAuthenticate.Text = "Scan to authenticate";
            LabelScanToAuthenticate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // LabelScanSubtitle
            //
            LabelScanSubtitle.AutoSize = false;
            LabelScanSubtitle.ForeColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LabelScanSubtitle.Location = new System.Drawing.Point(0, 38);
            LabelScanSubtitle.Name = "LabelScanSubtitle";
            LabelScanSubtitle.Size = new System.Drawing.Size(360, 16);
            LabelScanSubtitle.TabIndex = 10;
            LabelScanSubtitle.Text = "Scan with the ValnoRio mobile app.";
            LabelScanSubtitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ImageOfflineChallengeQRCode
            //
            ImageOfflineChallengeQRCode.Location = new System.Drawing.Point(70, 66);
            ImageOfflineChallengeQRCode.Name = "ImageOfflineChallengeQRCode";
            ImageOfflineChallengeQRCode.Size = new System.Drawing.Size(220, 220);
            ImageOfflineChallengeQRCode.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            ImageOfflineChallengeQRCode.TabIndex = 1;
            ImageOfflineChallengeQRCode.TabStop = false;
            //
            // LabelOfflineChallengeCode
            //
            LabelOfflineChallengeCode.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 9F, System.Drawing.FontStyle.Bold);
            LabelOfflineChallengeCode.ForeColor = System.Drawing.Color.FromArgb(0x33, 0x33, 0x33);
            LabelOfflineChallengeCode.Location = new System.Drawing.Point(12, 292);
            LabelOfflineChallengeCode.Name = "LabelOfflineChallengeCode";
            LabelOfflineChallengeCode.Size = new System.Drawing.Size(336, 20);
            LabelOfflineChallengeCode.TabIndex = 3;
            LabelOfflineChallengeCode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // LabelOfflineChallengeInstructions
            //
            LabelOfflineChallengeInstructions.ForeColor = System.Drawing.Color.FromArgb(0x66, 0x66, 0x66);
            LabelOfflineChallengeInstructions.Location = new System.Drawing.Point(12, 316);
            LabelOfflineChallengeInstructions.Name = "LabelOfflineChallengeInstructions";
            LabelOfflineChallengeInstructions.Size = new System.Drawing.Size(336, 16);
            LabelOfflineChallengeInstructions.TabIndex = 2;
            LabelOfflineChallengeInstructions.Text = "Enter the code shown in the ValnoRio mobile app.";
            LabelOfflineChallengeInstructions.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // PanelCodeEntry (white input field with a thin grey border, contains just the code + arrow button)
            //
            PanelCodeEntry.BackColor = System.Drawing.Color.White;
            PanelCodeEntry.BorderStyle = System.Windows.Forms.BorderStyle.None;
            PanelCodeEntry.Paint += PanelCodeEntry_Paint;
            PanelCodeEntry.Controls.Add(TextOfflineChallengeResponse);
            PanelCodeEntry.Controls.Add(ButtonOfflineChallengeSubmit);
            PanelCodeEntry.Location = new System.Drawing.Point(60, 340);
            PanelCodeEntry.Name = "PanelCodeEntry";
            PanelCodeEntry.Size = new System.Drawing.Size(240, 38);
            PanelCodeEntry.TabIndex = 4;
            //
            // TextOfflineChallengeResponse (the 8-character code in a fixed-width font)
            //
            TextOfflineChallengeResponse.Placeholder = "XXXXXXXX";
            TextOfflineChallengeResponse.BorderStyle = System.Windows.Forms.BorderStyle.None;
            TextOfflineChallengeResponse.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            TextOfflineChallengeResponse.Font = new System.Drawing.Font("Consolas", 14F, System.Drawing.FontStyle.Regular);
            TextOfflineChallengeResponse.Location = new System.Drawing.Point(4, 7);
            TextOfflineChallengeResponse.MaxLength = QuaroMex.Lib.OfflineChallengeResponse.ResponseCodeLength;
            TextOfflineChallengeResponse.Name = "TextOfflineChallengeResponse";
            TextOfflineChallengeResponse.Size = new System.Drawing.Size(184, 22);
            TextOfflineChallengeResponse.TabIndex = 0;
            TextOfflineChallengeResponse.KeyDown += TextOfflineChallengeResponse_KeyDown;
            TextOfflineChallengeResponse.TextChanged += TextOfflineChallengeResponse_TextChanged;
            //
            // LabelOfflineChallengeError
            //
            LabelOfflineChallengeError.ForeColor = System.Drawing.Color.FromArgb(0xD3, 0x2F, 0x2F);
            LabelOfflineChallengeError.Location = new System.Drawing.Point(12, 384);
            LabelOfflineChallengeError.Name = "LabelOfflineChallengeError";
            LabelOfflineChallengeError.Size = new System.Drawing.Size(336, 18);
            LabelOfflineChallengeError.TabIndex = 5;
            LabelOfflineChallengeError.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            LabelOfflineChallengeError.Visible = false;
            //
            // ButtonOfflineChallengeSubmit (round button with a right arrow inside the code entry section,
            // disabled until the response is fully entered)
            //
            ButtonOfflineChallengeSubmit.Enabled = false;
            ButtonOfflineChallengeSubmit.Font = new System.Drawing.Font("Segoe UI Symbol", 14F);
            ButtonOfflineChallengeSubmit.Location = new System.Drawing.Point(196, 4);
            ButtonOfflineChallengeSubmit.Name = "ButtonOfflineChallengeSubmit";
            ButtonOfflineChallengeSubmit.Size = new System.Drawing.Size(40, 30);
            ButtonOfflineChallengeSubmit.TabIndex = 6;
            ButtonOfflineChallengeSubmit.Text = "\u2192";
            ButtonOfflineChallengeSubmit.Click += ButtonOfflineChallengeSubmit_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            ClientSize = new System.Drawing.Size(211, 211);
            Controls.Add(pnlLoading);
            Controls.Add(PanelQRCode);
            Controls.Add(PanelOfflineChallenge);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Name = "MainForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            TopMost = true;
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
            pnlLoading.ResumeLayout(false);
            pnlLoading.PerformLayout();
            PanelQRCode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(ImageQRCode)).EndInit();
            PanelOfflineChallenge.ResumeLayout(false);
            PanelOfflineChallenge.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(ImageOfflineChallengeQRCode)).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Never assigned, so the check in Dispose always skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlLoading;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Panel PanelQRCode;
        private System.Windows.Forms.Label LabelOnlineQRTitle;
        private System.Windows.Forms.Label LabelOnlineQRSubtitle;
        private System.Windows.Forms.PictureBox ImageQRCode;
        private System.Windows.Forms.Panel PanelOfflineChallenge;
        private System.Windows.Forms.PictureBox ImageOfflineChallengeQRCode;
        private System.Windows.Forms.Label LabelOfflineChallengeInstructions;
        private System.Windows.Forms.Label LabelOfflineChallengeCode;
        private System.Windows.Forms.Panel PanelCodeEntry;
        private PlaceholderTextBox TextOfflineChallengeResponse;
        private System.Windows.Forms.Label LabelOfflineChallengeError;
        private RoundedButton ButtonOfflineChallengeSubmit;
        private System.Windows.Forms.LinkLabel LinkRequestApproval;
        private System.Windows.Forms.Label LabelScanToAuthenticate;
        private System.Windows.Forms.Label LabelScanSubtitle;
    }
}
