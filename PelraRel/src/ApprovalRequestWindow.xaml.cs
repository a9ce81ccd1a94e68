/*
 * Shows an end user the progress of one approval request and then its outcome. The full
 * constructor stores the callbacks. On load, a timeout of 0 shows a fixed message at once;
 * otherwise a one-second DispatcherTimer starts, TimerInterval holds the seconds left, and each
 * tick fetches the request again from the requests endpoint. An approved result closes this window
 * and passes the request to one of two approved forms. A denied result shows the denial in place,
 * and reaching zero shows a timed-out message; each outcome calls its own log callback. Closing is
 * refused while the timer runs, and Complete runs on close unless the approved hand-off happened.
 */
using System;
using System.Net;
using System.Windows;
using PelraRel;
using System.Windows.Threading;
using Newtonsoft.Json;
using QuaroMex.Lib;
using QuaroMex.Entities;
using System.Collections.Generic;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WPF;
using System.Windows.Controls;

namespace PelraRel
{
	/// <summary>
	/// Interaction logic for ApprovalRequestWindow.xaml
	/// </summary>
	public partial class ApprovalRequestWindow : AEModernWindow
	{
		QuaroMex.Entities.App App;
		string RequestId;
		PelraRelConfig AlertConfig;

		/// <summary>
		/// Most recently fetched request; it stays null until GetRequest succeeds, which is why the
		/// message code reads it with null-conditional access.
		/// </summary>
		Request request;

		string API_REQUESTS_ENDPOINT;
		Action<object> ApprovalRequestApprovedLog;
		Action<object> ApprovalRequestDeniedLog;
		Action<object> ApprovalRequestDelayedLog;

		Action<Request, QuaroMex.Entities.App> ShowApprovedRequestForm { get; set; }
		Action<Request, QuaroMex.Entities.App> ShowApprovedRequestRuleForm { get; set; }
		Action Complete { get; set; }

		DispatcherTimer timer;
		/// <summary>
		/// Seconds left in the countdown, lowered by one per tick; 0 at load time means no
		/// countdown at all, and the default 60 shows as "1:00".
		/// </summary>
		int TimerInterval = 60;

		/// <summary>
		/// Set just before Close in the approved branch so Window_Closing skips Complete and leaves
		/// the wrap-up to the approved form.
		/// </summary>
		bool handedOffToApprovedForm = false;

		Func<List<Rule>> GetRules { get; set; }


		/// <summary>
		/// Stores no config or callbacks and attaches no Loaded or Closing handlers, so this window
		/// only shows the static texts set here.
		/// </summary>
		public ApprovalRequestWindow(bool isPreviewMode)
		{
			this.InitializeComponent();

			if(isPreviewMode)
			{
				txtSecondaryMessage.Text = "Please stand by for a few moments while we get approval from your administrator.";
				txtTimer.Text = "1:00";
			}
		}

		/// <summary>
		/// The window shows itself at once through SendToTop; network work starts only when
		/// Window_Loaded runs.
		/// </summary>
		public ApprovalRequestWindow(QuaroMex.Entities.App app, string requestId, PelraRelConfig alertConfig, Func<List<Rule>> getRules, Action<Request, QuaroMex.Entities.App> showApprovedRequestForm, Action<Request, QuaroMex.Entities.App> showApprovedRequestRuleForm, Action complete, string API_REQUESTS_ENDPOINT, Action<object> ApprovalRequestApprovedLog, Action<object> ApprovalRequestDeniedLog, Action<object> ApprovalRequestDelayedLog)
		{
			InitializeComponent();

			this.App = app;
			this.RequestId = requestId;
			this.AlertConfig = alertConfig;
			this.GetRules = getRules;
			this.ShowApprovedRequestForm = showApprovedRequestForm;
			this.ShowApprovedRequestRuleForm = showApprovedRequestRuleForm;
			this.Complete = complete;

			this.API_REQUESTS_ENDPOINT = API_REQUESTS_ENDPOINT;
			this.ApprovalRequestApprovedLog = ApprovalRequestApprovedLog;
			this.ApprovalRequestDeniedLog = ApprovalRequestDeniedLog;
			this.ApprovalRequestDelayedLog = ApprovalRequestDelayedLog;

			// A non-numeric override makes int.TryParse write 0, so it selects the no-countdown
			// path just as an explicit "0" does; a null override keeps 60.
			if (alertConfig.realtimeTimeoutIntervalOverride != null)
			{
				var interval = TimerInterval;
				int.TryParse(alertConfig.realtimeTimeoutIntervalOverride, out interval);
				TimerInterval = interval;
			}

			Loaded += Window_Loaded;
			Closing += Window_Closing;
			htmlMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;
			htmlRealtimeMessage.LinkClicked += HtmlLinkHelper.OnLinkClicked;

			SendToTop();
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// No countdown: fetch once, show the final message and hide the timer panel; nothing
			// polls afterwards.
			if (TimerInterval == 0)
			{
				request = GetRequest();

				string TICKETED_APPENDAGE = " and a service ticket has been opened (Ticket #{0})";
				string BASE_WARNING = @"A notification has been sent{0}. You'll be notified on how to proceed with the next steps of your request as soon as our technical team has finished their evaluation." + "\n" + "\n" + @"Thank you for your patience.";
				string BASE_OPTIONAL_CUSTOMER_MESSAGE = AlertConfig.realtimeTimerDisabledMessageOverride;
				txtMessage.Text = string.Format(BASE_WARNING, "");

				if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
				{
					txtMessage.Text = string.Format(BASE_WARNING, " " + string.Format(TICKETED_APPENDAGE, request.TicketingSystemInfo.TicketIdDisplay));
				}

				// A non-empty override replaces the plain text with HTML, with $TICKET_NUMBER
				// replaced by the ticket id or by "n/a".
				if (!string.IsNullOrEmpty(BASE_OPTIONAL_CUSTOMER_MESSAGE ))
				{
					string ticketNumber = request?.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";

					txtMessage.Visibility = Visibility.Collapsed;
					htmlMessage.Text = BASE_OPTIONAL_CUSTOMER_MESSAGE.Replace("$TICKET_NUMBER", ticketNumber);
					htmlMessage.Visibility = Visibility.Visible;
				}
				pnlMessageArea.Visibility = Visibility.Visible;
				pnlTimer.Visibility = Visibility.Collapsed;
			}
			else
			{
				txtSecondaryMessage.Text = "Please stand by for a few moments while we get approval from your administrator.";

				if (AlertConfig.realtimeTimerMessageOverride != null)
				{
					string ticketNumber = request?.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";

					txtSecondaryMessage.Visibility = Visibility.Collapsed;
					// The override is wrapped in a div so the HTML renders at 14.25pt.
					htmlRealtimeMessage.Text = "<div style='font-size: 14.25pt;'>" + AlertConfig.realtimeTimerMessageOverride.Replace("$TICKET_NUMBER", ticketNumber) + "</div>";
					htmlRealtimeMessage.Visibility = Visibility.Visible;
				}

				// Shows the starting value, e.g. 60 as "1:00", before the first tick one second
				// later.
				txtTimer.Text = GetFormattedTime(TimerInterval);
				timer = new DispatcherTimer();
				timer.Interval = TimeSpan.FromSeconds(1);
				timer.Tick += Timer_Tick;
				timer.Start();
			}
		}

		/// <summary>
		/// Formats seconds as minutes and two-digit seconds, e.g. 59 gives "0:59" and 125 gives
		/// "2:05"; the m specifier is only the minutes component, so whole hours drop out (3661
		/// gives "1:01").
		/// </summary>
		private string GetFormattedTime(int currentTimeLeft)
		{
			return TimeSpan.FromSeconds(currentTimeLeft).ToString(@"m\:ss");
		}

		/// <summary>
		/// Runs on the dispatcher thread once a second; GetRequest is a blocking HTTP call, so the
		/// UI waits for each response.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs e)
		{
			try
			{
				request = GetRequest();
				APP_APPROVAL_STATE state = request.ApprovalState();

				if (state == APP_APPROVAL_STATE.Approved)
				{
					this.GetRules();

					// The timer must stop before Close, otherwise Window_Closing cancels the
					// close.
					timer.Stop();
					SendToTop();
					handedOffToApprovedForm = true;
					// Close runs before the next form opens; the flag set above keeps Complete
					// from running here.
					this.Close();

					// RuleCreated chooses between the rule form and the one-time form.
					if (request.RuleCreated)
					{
						ShowApprovedRequestRuleForm(request, App);
					}
					else
					{
						ShowApprovedRequestForm(request, App);
					}

					var log = new RequestLogPayload
					{
						EventId = request.Event.Id,
						RequestId = request.Id,
						ApprovalState = request.ApprovalState(),
						RuleCreated = request.RuleCreated
					};

					ApprovalRequestApprovedLog(log);
				}
				else if (state == APP_APPROVAL_STATE.Denied)
				{
					this.GetRules();
					// Stopping the timer ends polling and, through Window_Closing, lets the OK
					// button close the window and run Complete.
					timer.Stop();
					SendToTop();

					string TICKETED_APPENDAGE = "\n" + "\n" + @"A service ticket has been opened (Ticket #{0}) and will likely include additional information.";

					string BASE_WARNING = @"We're sorry to inform you that the request for this has been denied by your administrator.{0}";
					string BASE_OPTIONAL_CUSTOMER_MESSAGE = AlertConfig.requestDeniedMessageOverride;

					txtMessage.Text = string.Format(BASE_WARNING, "");

					if (request.TicketingSystemInfo?.TicketIdDisplay != null)
					{
						txtMessage.Text = string.Format(BASE_WARNING, " " + string.Format(TICKETED_APPENDAGE, request.TicketingSystemInfo.TicketIdDisplay));
					}

					// Here only a null override keeps the plain text; unlike the other messages,
					// an empty override still switches to the HTML block.
					if (BASE_OPTIONAL_CUSTOMER_MESSAGE != null)
					{
						string ticketNumber = request.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";

						txtMessage.Visibility = Visibility.Collapsed;
						htmlMessage.Text = BASE_OPTIONAL_CUSTOMER_MESSAGE.Replace("$TICKET_NUMBER", ticketNumber);
						htmlMessage.Visibility = Visibility.Visible;
					}

					if (!string.IsNullOrEmpty(request.DenialReason))
					{
						txtDenialReason.Text = "Reason: " + request.DenialReason;
						txtDenialReason.Visibility = Visibility.Visible;
					}

					var log = new RequestLogPayload
					{
						EventId = request.Event.Id,
						RequestId = request.Id,
						ApprovalState = request.ApprovalState(),
						RuleCreated = request.RuleCreated
					};

					ApprovalRequestDeniedLog(log);

					pnlMessageArea.Visibility = Visibility.Visible;
					pnlTimer.Visibility = Visibility.Collapsed;
				}
				else
				{
					// Still pending, so one second is used up; starting from 60, the sixtieth
					// pending tick reaches 0, stops polling and writes the delay log once.
					TimerInterval--;

					if (TimerInterval == 0)
					{
						timer.Stop();
						SendToTop();
						ShowTimerRanOutMessage();

						// The delay log carries only the two ids, with no approval state.
						var log = new RequestLogPayload
						{
							EventId = request.Event.Id,
							RequestId = request.Id
						};
						ApprovalRequestDelayedLog(log);
					}

					txtTimer.Text = GetFormattedTime(TimerInterval);
				}
			}
			catch (Exception ex)
			{
				// A failed fetch or a missing field lands here and the countdown still runs, so
				// the timeout is reached even when the server cannot be reached; this path writes
				// no delay log.
				TimerInterval--;

				if (TimerInterval == 0)
				{
					timer.Stop();
					SendToTop();
					ShowTimerRanOutMessage();
				}

				txtTimer.Text = GetFormattedTime(TimerInterval);
			}
		}

		/// <summary>
		/// Shared by both timeout paths; request can be null if no fetch ever succeeded, hence the
		/// null-conditional reads.
		/// </summary>
		private void ShowTimerRanOutMessage()
		{
			string TICKETED_APPENDAGE = " and a service ticket has been opened (Ticket #{0})";
			string BASE_MESSAGE = @"Sorry for the wait! Real-Time approval is taking longer than expected." + "\n" + "\n" + @"A notification has been sent{0}. You'll be notified on how to proceed with the next steps of your request as soon as our technical team has finished their evaluation." + "\n" + "\n" + @"Thank you for your patience.";
			string BASE_OPTIONAL_CUSTOMER_MESSAGE = AlertConfig.realtimeTimerRanOutMessageOverride;

			txtMessage.Text = string.Format(BASE_MESSAGE, "");

			if (request?.TicketingSystemInfo?.TicketIdDisplay != null)
			{
				txtMessage.Text = string.Format(BASE_MESSAGE, " " + string.Format(TICKETED_APPENDAGE, request.TicketingSystemInfo.TicketIdDisplay));
			}

			if (!string.IsNullOrEmpty(BASE_OPTIONAL_CUSTOMER_MESSAGE))
			{
				string ticketNumber = request?.TicketingSystemInfo?.TicketIdDisplay ?? "n/a";

				txtMessage.Visibility = Visibility.Collapsed;
				htmlMessage.Text = BASE_OPTIONAL_CUSTOMER_MESSAGE.Replace("$TICKET_NUMBER", ticketNumber);
				htmlMessage.Visibility = Visibility.Visible;
			}

			pnlMessageArea.Visibility = Visibility.Visible;
			pnlTimer.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Setting Topmost and then clearing it brings the window to the front once without keeping
		/// it pinned above other windows; Show also makes it visible if it was hidden.
		/// </summary>
		void SendToTop()
		{
			Topmost = true;
			Show();
			Topmost = false;
		}

		/// <summary>
		/// Fetches RequestId as JSON from endpoint/RequestId?excludeCompany=true, reading the auth
		/// token again on each call; network and parse exceptions pass to the caller.
		/// </summary>
		Request GetRequest()
		{
			WebClient wc = new WebClient();

			var token = Core.GetCore().State.GetAuthToken();
			wc.AddCommonHeaders(token, null, null, 0);

			var resp = wc.DownloadString(API_REQUESTS_ENDPOINT + "/" + RequestId + "?excludeCompany=true");
			return JsonConvert.DeserializeObject<Request>(resp);
		}


		void BtnOK_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Cancelling while the timer is enabled keeps the window open for the whole countdown,
		/// whether the close comes from BtnOK or the title bar.
		/// </summary>
		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if ( (timer != null) && (timer.IsEnabled))
			{
				e.Cancel = true;
				return;
			}

			if (timer != null)
			{
				timer.Stop();
			}

			// "Complete" is the default alert wrap-up routine
			// if the alert is handed off to Approved or Denied Form we don't want to run it

			if (!handedOffToApprovedForm)
			{
				Complete?.Invoke();
			}
		}
	}
}
