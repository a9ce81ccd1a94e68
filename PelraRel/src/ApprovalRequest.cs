/*
 * Shows a borderless approval window that polls a request endpoint once per second and counts down
 * from a configurable number of seconds. The constructor stores the callbacks and configuration,
 * reads an optional timeout override, and shows the window, which raises Load. Load either shows
 * the final "notification sent" message at once when the countdown is zero, or fills in the
 * waiting text and starts the timer. Each Timer_Tick fetches the request through GetRequest. An
 * approval hides the form and hands off to a callback, a denial swaps in the message panel, and
 * anything else counts down until the timeout message appears. The OK button runs Exit, which
 * closes the form and invokes Complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using QuaroMex.Entities;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TalroNia;
using TheArtOfDev.HtmlRenderer.WinForms;

namespace PelraRel
{
    public partial class ApprovalRequest : Form
    {
        /// <summary>
        /// Callbacks and settings below are supplied once by the constructor and read by Load and
        /// Timer_Tick; request holds the most recent successful fetch.
        /// </summary>
        private MainWindow MainWindow;
        private QuaroMex.Entities.App App;
        private string RequestId;
        private Action<Request, QuaroMex.Entities.App> ShowApprovedRequestForm { get; set; }
        private Action<Request, QuaroMex.Entities.App> ShowApprovedRequestRuleForm { get; set; }
        private Action Complete { get; set; }
        private Func<List<Rule>> GetRules { get; set; }
        PelraRelConfig AlertConfig { get; set; }
        Request request;
        string API_REQUESTS_ENDPOINT;
        Action<object> ApprovalRequestApprovedLog { get; set; }
        Action<object> ApprovalRequestDeniedLog { get; set; }
        Action<object> ApprovalRequestDelayedLog { get; set; }

        /// <summary>
        /// Seconds left on the countdown; the designer's Timer fires every 1000 ms and each tick
        /// removes one, so the default 60 displays as "1:00".
        /// </summary>
        int TimerInterval = 60;

        HtmlLabel HtmlMessage = new HtmlLabel();
        HtmlLabel HtmlRealtimeMessage = new HtmlLabel();

        public ApprovalRequest(MainWindow mainWindow, QuaroMex.Entities.App app, string requestId,
            PelraRelConfig alertConfig, Func<List<Rule>> getRules,
            Action<Request, QuaroMex.Entities.App> showApprovedRequestForm, Action<Request, QuaroMex.Entities.App> showApprovedRequestRuleForm, Action complete, string API_REQUESTS_ENDPOINT, Action<object> ApprovalRequestApprovedLog, Action<object> ApprovalRequestDeniedLog, Action<object> ApprovalRequestDelayedLog)
        {
            InitializeComponent();

            MainWindow = mainWindow;
            App = app;
            RequestId = requestId;
            AlertConfig = alertConfig;
            GetRules = getRules;
            ShowApprovedRequestForm = showApprovedRequestForm;
            ShowApprovedRequestRuleForm = showApprovedRequestRuleForm;
            Complete = complete;
            this.API_REQUESTS_ENDPOINT = API_REQUESTS_ENDPOINT;

            this.ApprovalRequestApprovedLog = ApprovalRequestApprovedLog;
            this.ApprovalRequestDeniedLog = ApprovalRequestDeniedLog;
            this.ApprovalRequestDelayedLog = ApprovalRequestDelayedLog;

            // int.TryParse writes 0 to its out value when parsing fails, so a non-numeric override
            // leaves TimerInterval at 0, not 60, and Load then takes the no-countdown path.
            if (alertConfig.realtimeTimeoutIntervalOverride != null)
            {
                int realtimeTimerInterval = TimerInterval;
                int.TryParse(alertConfig.realtimeTimeoutIntervalOverride, out realtimeTimerInterval);
                TimerInterval = realtimeTimerInterval;
            }

            // Show raises Load, so every field above must already be assigned before this call.
            SendToTop();
        }

        private void ApprovalRequest_Load(object sender, EventArgs e)
        {
            // The HTML label sits over lblMessage with the same bounds and stays hidden until an
            // override message is assigned to it.
            HtmlMessage = GetHtmlLabel(lblMessage, HtmlMessage_SizeChanged);
            pnlMessageArea.Controls.Add(HtmlMessage);

            // A zero interval means there is no real-time wait: the request is fetched once only
            // to obtain a ticket number, and the message panel is shown immediately.
            if (TimerInterval == 0)
            {
                try
                {
                    request = GetRequest();
                }
                catch (Exception)
                {
                    // A failed fetch is tolerated; a null request simply produces the message
                    // without the ticket clause.
                    request = null;
                }

                var dpiScalingFactor = GetDpiScalingFactor(this);
                var ticketsInfo = " and a service ticket has been opened (Ticket #{0})";
                var message = @"A notification has been sent{0}. You'll be notified on how to proceed with the next steps of your request as soon as our technical team has finished their evaluation.

Thank you for your patience.";
                lblMessage.Text = String.Format(message, "");
                // The height is 220 logical pixels scaled by DPI, e.g. 330 at 144 DPI (factor
                // 1.5).
                Size = new Size(Size.Width, (int)(220 * dpiScalingFactor));

                if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    lblMessage.Text = String.Format(message, " " + String.Format(ticketsInfo, request.TicketingSystemInfo.TicketIdDisplay));
                }                

                Size = new Size(Size.Width, (int)(220 * dpiScalingFactor));
                // An override is used only when it is non-empty; "$TICKET_NUMBER" is replaced by
                // the ticket id or "n/a".
                if (AlertConfig.realtimeTimerDisabledMessageOverride != null && AlertConfig.realtimeTimerDisabledMessageOverride != "")
                {
                    var ticketIdDisplay = "n/a";

                    if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
                    {
                        ticketIdDisplay = request.TicketingSystemInfo.TicketIdDisplay;
                    }

                    // Clearing the plain label leaves only the HTML text visible; the HTML label's
                    // SizeChanged handler then sets the form height from its rendered height.
                    lblMessage.Text = "";
                    HtmlMessage.Text = AlertConfig.realtimeTimerDisabledMessageOverride.Replace("$TICKET_NUMBER", ticketIdDisplay);

                    HtmlMessage.Visible = true;
                    HtmlMessage.BringToFront();
                }

                pnlMessageArea.Visible = true;
                pnlMessageArea.BringToFront();
            }
            else
            {
                // On this path no fetch has happened yet, so request is still null and
                // "$TICKET_NUMBER" in the override resolves to "n/a".
                lblSecondaryMessage.Text = "Please stand by for a few moments while we get approval from your administrator.";

                HtmlRealtimeMessage = GetHtmlLabel(lblSecondaryMessage, HtmlRealtimeMessage_SizeChanged);
                panel1.Controls.Add(HtmlRealtimeMessage);

                if (AlertConfig.realtimeTimerMessageOverride != null)
                {   
                    var ticketIdDisplay = "n/a";
                    if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
                    {
                        ticketIdDisplay = request.TicketingSystemInfo.TicketIdDisplay;
                    }

                    lblSecondaryMessage.Text = "";
                    // The wrapper div gives the HTML the same 14.25 pt size as
                    // lblSecondaryMessage.
                    HtmlRealtimeMessage.Text = "<div style='font-size: 14.25pt;'>" + AlertConfig.realtimeTimerMessageOverride.Replace("$TICKET_NUMBER", ticketIdDisplay) + "</div>";

                    HtmlRealtimeMessage.Visible = true;
                    HtmlRealtimeMessage.BringToFront();
                }

                lblTimer.Text = GetFormattedTime(TimerInterval);

                Timer.Enabled = true;
                Timer.Start();
            }
        }

        /// <summary>
        /// 96 DPI is the 100% baseline, so 120 DPI gives 1.25 and every fixed height in this form
        /// is multiplied by that.
        /// </summary>
        public float GetDpiScalingFactor(Form form)
        {
            return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        /// <summary>
        /// The HTML label copies the target label's position and size. MinimumSize keeps it from
        /// shrinking below that label, and AutoSizeHeightOnly lets it grow downward with its
        /// content. Both HTML labels share OnLinkClicked.
        /// </summary>
        private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            var htmlMessage = new HtmlLabel
            {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = Color.Transparent,
                Visible = false
            };

            htmlMessage.SizeChanged += SizeChangedAction;
            htmlMessage.LinkClicked += OnLinkClicked;

            return htmlMessage;
        }

        /// <summary>
        /// When the message panel's HTML label grows, the form height becomes that height plus 105
        /// scaled pixels, leaving room for the OK button; e.g. 120 px of HTML at factor 1 gives
        /// 225. Empty text is ignored so the fixed heights set elsewhere remain.
        /// </summary>
        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
            var html = (HtmlLabel)sender;

            if (html.Text != null && html.Text != "")
            {
                var dpiScalingFactor = GetDpiScalingFactor(this);

                Size = new Size(Size.Width, html.Size.Height + (int)(105 * dpiScalingFactor));
            }
        }

        /// <summary>
        /// Same as the message-panel handler but with a 138-pixel margin, leaving space for the
        /// countdown label under the text.
        /// </summary>
        private void HtmlRealtimeMessage_SizeChanged(object sender, EventArgs e)
        {
            var html = (HtmlLabel)sender;

            if (html.Text != null && html.Text != "")
            {
                var dpiScalingFactor = GetDpiScalingFactor(this);

                Size = new Size(Size.Width, html.Size.Height + (int)(138 * dpiScalingFactor));
            }
        }

        /// <summary>
        /// Only absolute http, https and mailto links are opened, by running rundll32 with
        /// url.dll's FileProtocolHandler on the desktop of this process's session. Any non-empty
        /// link is marked handled, so other schemes are swallowed rather than passed to the
        /// control's default handling.
        /// </summary>
        private static void OnLinkClicked(object sender, TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs e)
        {
            if (e.Link != null && e.Link != "")
            {
                Uri linkUri;
                if (Uri.TryCreate(e.Link, UriKind.Absolute, out linkUri) &&
                    (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps || linkUri.Scheme == Uri.UriSchemeMailto))
                {
                    var argString = "url.dll,FileProtocolHandler " + linkUri.AbsoluteUri;

                    ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", argString);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// "m" is the minutes component (0–59), so 75 becomes "1:15" and values of an hour or more
        /// show only the leftover minutes, e.g. 3661 becomes "1:01".
        /// </summary>
        string GetFormattedTime(int currentTimeLeft)
        {
            var time = TimeSpan.FromSeconds(currentTimeLeft);
            return time.ToString(@"m\:ss");
        }

        /// <summary>
        /// A WinForms Timer ticks on the UI thread, so each tick's HTTP fetch blocks the window
        /// until it returns or throws.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            var dpiScalingFactor = GetDpiScalingFactor(this);

            try
            {
                request = GetRequest();

                var state = request.ApprovalState();

                if (state == APP_APPROVAL_STATE.Approved)
                {
                    // Rules are refreshed before the hand-off; the returned list is not used here.
                    GetRules.Invoke();
                    Timer.Stop();
                    SendToTop();
                
                    // On approval the form is hidden, not closed, and Complete is not invoked on
                    // this path; the chosen callback takes over from here.
                    Visible = false;
                
                    // RuleCreated selects which of the two approval callbacks receives the request
                    // and app.
                    if (request.RuleCreated)
                    {
                        ShowApprovedRequestRuleForm.Invoke(request, App);
                    }
                    else
                    {
                        ShowApprovedRequestForm.Invoke(request,App);
                    }

                    // The payload recomputes ApprovalState from the request rather than reusing
                    // the local state.
                    var payload = new RequestLogPayload
                    {
                        EventId = request.Event.Id,
                        RequestId = request.Id,
                        ApprovalState = request.ApprovalState(),
                        RuleCreated = request.RuleCreated
                    };

                    this.ApprovalRequestApprovedLog(payload);
                }
                else if (state == APP_APPROVAL_STATE.Denied)
                {
                    GetRules.Invoke();
                    Timer.Stop();
                    SendToTop();

                    var ticketsInfo = "\n\nA service ticket has been opened (Ticket #{0}) and will likely include additional information.";
                    var message = @"We’re sorry to inform you that the request for this has been denied by your administrator.{0}";
                    lblMessage.Text = String.Format(message, "");
                    Size = new Size(Size.Width, (int)(220 * dpiScalingFactor));

                    if (request.TicketingSystemInfo?.TicketIdDisplay != null)
                    {
                        lblMessage.Text = String.Format(message, " " + String.Format(ticketsInfo, request.TicketingSystemInfo.TicketIdDisplay));
                    }

                    // A non-null denial override replaces the plain text, even if it is empty; the
                    // realtime overrides also require non-empty text.
                    if (AlertConfig.requestDeniedMessageOverride != null)
                    {
                        var ticketIdDisplay = "n/a";

                        if (request.TicketingSystemInfo?.TicketIdDisplay != null)
                        {
                            ticketIdDisplay = request.TicketingSystemInfo.TicketIdDisplay;
                        }

                        lblMessage.Text = "";
                        HtmlMessage.Text = AlertConfig.requestDeniedMessageOverride.Replace("$TICKET_NUMBER", ticketIdDisplay);

                        HtmlMessage.Visible = true;
                        HtmlMessage.BringToFront();
                    }

                    var payload = new RequestLogPayload
                    {
                        EventId = request.Event.Id,
                        RequestId = request.Id,
                        ApprovalState = request.ApprovalState(),
                        RuleCreated = request.RuleCreated
                    };

                    this.ApprovalRequestDeniedLog(payload);

                    pnlMessageArea.Visible = true;
                    pnlMessageArea.BringToFront();
                }
                else
                {
                    // Still pending: one second is removed per tick, and the timeout message
                    // appears exactly when the count reaches zero.
                    TimerInterval -= 1;
                    if (TimerInterval == 0)
                    {
                        Timer.Stop();
                        SendToTop();

                        var ticketsInfo = " and a service ticket has been opened (Ticket #{0})";
                        var message = @"Sorry for the wait! Real-Time approval is taking longer than expected.

A notification has been sent{0}. You'll be notified on how to proceed with the next steps of your request as soon as our technical team has finished their evaluation.

Thank you for your patience.";
                        lblMessage.Text = String.Format(message, "");
                        Size = new Size(Size.Width, (int)(300 * dpiScalingFactor));

                        if (request.TicketingSystemInfo?.TicketIdDisplay != null)
                        {                
                            lblMessage.Text = String.Format(message, " " + String.Format(ticketsInfo, request.TicketingSystemInfo.TicketIdDisplay));
                        }

                        if (AlertConfig.realtimeTimerRanOutMessageOverride != null && AlertConfig.realtimeTimerRanOutMessageOverride != "")
                        {
                            var ticketIdDisplay = "n/a";

                            if (request.TicketingSystemInfo?.TicketIdDisplay != null)
                            {
                                ticketIdDisplay = request.TicketingSystemInfo.TicketIdDisplay;
                            }

                            lblMessage.Text = "";
                            HtmlMessage.Text = AlertConfig.realtimeTimerRanOutMessageOverride.Replace("$TICKET_NUMBER", ticketIdDisplay);

                            HtmlMessage.Visible = true;
                            HtmlMessage.BringToFront();
                        }

                        pnlMessageArea.Visible = true;
                        pnlMessageArea.BringToFront();

                        // The delayed-log payload carries only the event and request ids, unlike
                        // the approved and denied payloads.
                        var payload = new RequestLogPayload
                        {
                            EventId = request.Event.Id,
                            RequestId = request.Id,
                        };

                        this.ApprovalRequestDelayedLog(payload);
                    }

                    // Runs on every pending tick, including the final one, so the label ends at
                    // "0:00".
                    lblTimer.Text = GetFormattedTime(TimerInterval);
                }
            }
            catch (Exception)
            {
                // Any failure in the try block, whether a network or JSON error or a null request
                // from the server, still counts down, so an unreachable endpoint ends on the same
                // timeout message. request keeps its last successful value, hence the
                // null-conditional checks below.
                TimerInterval -= 1;

                if (TimerInterval == 0)
                {
                    Timer.Stop();
                    SendToTop();

                    var ticketsInfo = " and a service ticket has been opened (Ticket #{0})";
                    var message = @"Sorry for the wait! Real-Time approval is taking longer than expected.

A notification has been sent{0}. You'll be notified on how to proceed with the next steps of your request as soon as our technical team has finished their evaluation.

Thank you for your patience.";
                    lblMessage.Text = String.Format(message, "");

                    if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
                    {
                        lblMessage.Text = String.Format(message, " " + String.Format(ticketsInfo, request.TicketingSystemInfo.TicketIdDisplay));
                    }

                    Size = new Size(Size.Width, (int)(300 * dpiScalingFactor));

                    if (AlertConfig.realtimeTimerRanOutMessageOverride != null && AlertConfig.realtimeTimerRanOutMessageOverride != "")
                    {
                        var ticketIdDisplay = "n/a";

                        if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
                        {
                            ticketIdDisplay = request.TicketingSystemInfo.TicketIdDisplay;
                        }

                        lblMessage.Text = "";
                        HtmlMessage.Text = AlertConfig.realtimeTimerRanOutMessageOverride.Replace("$TICKET_NUMBER", ticketIdDisplay);

                        HtmlMessage.Visible = true;
                        HtmlMessage.BringToFront();
                    }

                    pnlMessageArea.Visible = true;
                    pnlMessageArea.BringToFront();
                }

                lblTimer.Text = GetFormattedTime(TimerInterval);
            }
        }

        /// <summary>
        /// Setting TopMost and then clearing it raises the window above the others without leaving
        /// it pinned on top.
        /// </summary>
        private void SendToTop()
        {
            TopMost = true;
            Show();
            TopMost = false;
        }

        /// <summary>
        /// Builds "&lt;endpoint&gt;/&lt;RequestId&gt;?excludeCompany=true" and sends the core's
        /// auth token as the Authorization header. The JSON body is deserialized into a Request.
        /// Network and parse exceptions propagate to the caller's catch.
        /// </summary>
        private Request GetRequest()
        {
            string token = Core.GetCore().State.GetAuthToken();

            Uri endpointUri = new Uri(API_REQUESTS_ENDPOINT + "/" + RequestId + "?excludeCompany=true");
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.Authorization, token.ToString());

            return JsonConvert.DeserializeObject<Request>(client.DownloadString(endpointUri));
        }

        /// <summary>
        /// Restores the form to its countdown layout and 182-pixel scaled height with a fresh
        /// 60-second count, then closes it. Complete runs last, after Close.
        /// </summary>
        private void Exit()
        {
            Timer.Stop();
            TimerInterval = 60;
            pnlMessageArea.Visible = false;
            panel1.BringToFront();

            var dpiScalingFactor = GetDpiScalingFactor(this);
            Size = new Size(Size.Width, (int)(182 * dpiScalingFactor));

            Close();
            Complete();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Exit();
        }
    }
}
