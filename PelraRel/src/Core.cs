/*
 * Holds the process-wide Core singleton with its auth-token source, a dispatcher helper, the
 * configuration and request models that Newtonsoft.Json fills from server JSON, and part of the
 * file verification error window. State builds one encryption adapter, and GetAuthToken reads the
 * token through it on every call, so each poll in ApprovalRequestWindow.GetRequest gets a fresh
 * token. Request exposes its raw approval string only through ApprovalState, which the approval
 * window uses to choose its branch. The error window shows fixed texts and runs Complete whenever
 * it closes.
 */
using QuaroMex.Entities;
using QuaroMex.Lib;
using Cassia;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using System;
using PelraRel;
using System.Windows;

namespace PelraRel
{
	/// <summary>
	/// Process-wide container of the approval screens. The members are delegates bound once, so the
	/// work happens in the QuaroMex calls they wrap.
	/// </summary>
	public class Core
	{
		public State State = new State();

		/// <summary>
		/// Created by the static initializer, so GetCore always returns this one instance, and the
		/// private constructor prevents any other.
		/// </summary>
		private static readonly Core _core = new Core();

		private Core() { }

		public static Core GetCore()
		{
			return _core;
		}
	}

	public class State
	{
		/// <summary>
		/// A delegate rather than a stored string, so each call reads the token again.
		/// </summary>
		public Func<string> GetAuthToken;

		public State()
		{
			// The token is read from the agent's encrypted registry settings with the shared key.
			QuaroMex.Adapters.Encryption.IPort encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

			// The lambda captures the adapter built above, so one adapter serves every call.
			GetAuthToken = () => QuaroMex.Lib.State.GetAuthToken(encryption.DecryptString);
		}
	}

	public static class ControlExtensions
	{
		/// <summary>
		/// Runs code directly when already on the element's dispatcher thread; otherwise it
		/// marshals the code with Dispatcher.Invoke, which blocks the caller until the code
		/// finishes.
		/// </summary>
		public static void UIThread(this System.Windows.Threading.DispatcherObject element, Action code)
		{
			if (element.Dispatcher.CheckAccess())
				code();
			else
				element.Dispatcher.Invoke(code);
		}
	}

	/// <summary>
	/// ApprovalRequestWindow reads the realtime and requestDenied overrides, where a null value
	/// keeps the built-in wording; realtimeTimeoutIntervalOverride holds seconds as text, and 0 or
	/// unparsable text turns the countdown off.
	/// </summary>
	public class PelraRelConfig
	{
		public string mspName { get; set; }
		public string prerequestMessageTitleOverride { get; set; }
		public string prerequestMessageOverride { get; set; }
		public string realtimeTimeoutIntervalOverride { get; set; }
		public string realtimeTimerMessageOverride { get; set; }
		public string realtimeTimerDisabledMessageOverride { get; set; }
		public string realtimeTimerRanOutMessageOverride { get; set; }
		public string alreadyDeniedMessageTitleOverride { get; set; }
		public string alreadyDeniedMessageOverride { get; set; }
		public string requestDeniedMessageOverride { get; set; }
		public string requestApprovedOneTimeMessageTitleOverride { get; set; }
		public string requestApprovedOneTimeMessageOverride { get; set; }
		public string requestApprovedOneTimeCLSIDMessageTitleOverride { get; set; }
		public string requestApprovedOneTimeCLSIDMessageOverride { get; set; }
		public string requestApprovedRuleMessageTitleOverride { get; set; }
		public string requestApprovedRuleMessageOverride { get; set; }
		public string requestApprovedRuleCLSIDMessageTitleOverride { get; set; }
		public string requestApprovedRuleCLSIDMessageOverride { get; set; }
		public string requestDeniedOneTimeMessageTitleOverride { get; set; }
		public string requestDeniedOneTimeMessageOverride { get; set; }
		public string requestDeniedRuleMessageTitleOverride { get; set; }
		public string requestDeniedRuleMessageOverride { get; set; }
		public string duplicateRequestMessageTitleOverride { get; set; }
		public string duplicateRequestMessageOverride { get; set; }

		public ElevationRequestExplanation elevationRequestExplanation { get; set; }
		public string prerequestExplanationPromptMessageOverride { get; set; }
	}
	public class ElevationRequestExplanation
	{
		public bool isEnabled { get; set; }
		public bool isRequired { get; set; }
		public int characterLimit { get; set; }
	}
	/// <summary>
	/// Wraps a Request under the JSON key "request".
	/// </summary>
	public class RequestPayload
	{
		[JsonProperty("request")]
		public Request Request { get; set; }
	}

	public class Request
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Private, yet Newtonsoft.Json still fills it because of the JsonProperty attribute;
		/// callers read it only through ApprovalState.
		/// </summary>
		[JsonProperty("approvalState")]
		string approvalState { get; set; }
		/// <summary>
		/// Exact, case-sensitive match: "APPROVED" and "DENIED" map to their states, while any
		/// other value, including null or "approved", gives Pending, so the approval window keeps
		/// polling.
		/// </summary>
		public APP_APPROVAL_STATE ApprovalState()
		{
			APP_APPROVAL_STATE approvedState = APP_APPROVAL_STATE.Pending;
			if (approvalState == "APPROVED")
			{
				approvedState = APP_APPROVAL_STATE.Approved;
			}
			else if (approvalState == "DENIED")
			{
				approvedState = APP_APPROVAL_STATE.Denied;
			}
			else
			{
				approvedState = APP_APPROVAL_STATE.Pending;
			}
			return approvedState;
		}
		[JsonProperty("ruleCreated")]
		public bool RuleCreated { get; set; }

		/// <summary>
		/// Event.Id is copied into every log payload the approval window writes.
		/// </summary>
		[JsonProperty("event")]
		public RequestEvent Event { get; set; }

		/// <summary>
		/// Null when the server sends no ticket info; the approval window then uses "n/a" for
		/// $TICKET_NUMBER.
		/// </summary>
		[JsonProperty("ticketingSystemInfo")]
		public TicketingSystemInfo TicketingSystemInfo { get; set; }

		[JsonProperty("denialReason")]
		public string DenialReason { get; set; }

		[JsonProperty("elevationType")]
		public string ElevationTypeRaw { get; set; }

		public ELEVATION_TYPE ElevationType { get; set; }
	}

	public class RequestEvent
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("data")]
		public RequestEventData Data { get; set; }
	}

	public class RequestEventData
	{
		[JsonProperty("trigger")]
		public RequestEventDataTrigger Trigger { get; set; }
	}

	public class RequestEventDataTrigger
	{
		[JsonProperty("fileDescription")]
		public string FileDescription { get; set; }

		[Obsolete("Use \"FileHashes\" instead")]
		[JsonProperty("fileHash")]
		public string FileHash { get; set; }

		[JsonProperty("fileHashes")]
		public RequestEventDataTriggerFileHashes FileHashes { get; set; }

		[JsonProperty("fileName")]
		public string FileName { get; set; }

		[JsonProperty("filePath")]
		public string FilePath { get; set; }

		[JsonProperty("icon")]
		public string Icon { get; set; }

		[JsonProperty("productName")]
		public string ProductName { get; set; }

		[JsonProperty("productVersion")]
		public string ProductVersion { get; set; }

		[JsonProperty("arguments")]
		public string Arguments { get; set; }

		[JsonProperty("classId")]
		public string ClassId { get; set; }

		[JsonProperty("uacTitle")]
		public string UACTitle { get; set; }

		[JsonProperty("attemptAutoLaunch")]
		public bool AttempAutoLaunch { get; set; }

	}

	public class RequestEventDataTriggerFileHashes
	{
		[JsonProperty("md5")]
		public string MD5 { get; set; }

		[JsonProperty("sha256")]
		public string SHA256 { get; set; }
	}

	public class TicketingSystemInfo
	{
		[JsonProperty("ticketIdDisplay")]
		public string TicketIdDisplay { get; set; }
	}


	/// <summary>
	/// Describes a local application file and its signature details, reusing the trigger's JSON
	/// names where they overlap and adding fields such as originalFileName, fileSize and
	/// publisherCertInfo.
	/// </summary>
	internal class CurrentAppPayload
	{
		[JsonProperty("fileDescription")]
		public string FileDescription { get; set; }

		[Obsolete("Use \"FileHashes\" instead")]
		[JsonProperty("fileHash")]
		public string FileHash { get; set; }

		[JsonProperty("fileHashes")]
		public AppFileHashes FileHashes { get; set; }

		[JsonProperty("fileName")]
		public string FileName { get; set; }

		[JsonProperty("originalFileName")]
		public string OriginalFileName { get; set; }

		[JsonProperty("fileVersion")]
		public string FileVersion { get; set; }

		[JsonProperty("fileSize")]
		public long FileSize { get; set; }

		[JsonProperty("filePath")]
		public string FilePath { get; set; }

		[JsonProperty("icon")]
		public string Icon { get; set; }

		[JsonProperty("productName")]
		public string ProductName { get; set; }

		[JsonProperty("productCompany")]
		public string ProductCompany { get; set; }

		[JsonProperty("productVersion")]
		public string ProductVersion { get; set; }

		[JsonProperty("isPublisherCertVerified")]
		public bool IsPublisherCertVerified { get; set; }

		[JsonProperty("classId")]
		public string ClassId { get; set; }

		[JsonProperty("uacTitle")]
		public string UACTitle { get; set; }

		[JsonProperty("arguments")]
		public string Arguments { get; set; }

		[JsonProperty("eventId")]
		public string EventId { get; set; }


		[JsonProperty("wasBlank")]
		public bool WasBlank { get; set; }

		[JsonProperty("isSigned")]
		public bool IsSigned { get; set; }

		[JsonProperty("publisherCertInfo")]
		public PublisherCertInfo PublisherCertInfo { get; set; }

		[JsonProperty("attemptAutoLaunch")]
		public bool AttemptAutoLaunch { get; set; }
	}

    /// <summary>
    /// Interaction logic for FileVerificationErrorWindow.xaml
    /// </summary>
    public partial class FileVerificationErrorWindow : AEModernWindow
    {
		/// <summary>
		/// Fixed texts shown on load; no config override applies to them, and only mspName comes
		/// from AlertConfig.
		/// </summary>
		const string MAIN_MESSAGE = "Problems Encountered Verifying Source Files";
		const string SECONDARY_MESSAGE = "To proceed please locate the application file you are trying to install or run on your computer, 'right click' on it, and select 'Run As Administrator', then continue with the approval process.";

		/// <summary>
		/// Fields are set before InitializeComponent, and the handlers attach after it; AlertConfig
		/// is read only in Loaded, so it must be non-null by then.
		/// </summary>
		public FileVerificationErrorWindow(PelraRelConfig alertConfig, Action onTechnicianModePressed, Action complete)
		{
			this.AlertConfig = alertConfig;
			OnTechnicianModePressed = onTechnicianModePressed;
			Complete = complete;

			InitializeComponent();
			this.Loaded += FileVerificationErrorWindow_Loaded;
			this.Closing += FileVerificationErrorWindow_Closing;
		}

		private PelraRelConfig AlertConfig { get; set; }
		private Action OnTechnicianModePressed { get; set; }
		private Action Complete { get; set; }

		private void FileVerificationErrorWindow_Loaded(object sender, RoutedEventArgs e)
		{
			txtMspName.Text = AlertConfig.mspName;
			txtMainMessage.Text = MAIN_MESSAGE;
			txtSecondaryMessage.Text = SECONDARY_MESSAGE;
		}

		private void FileVerificationErrorWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Runs on every close, whichever button caused it; complete must not be null because
			// it is called without a check.
			Complete();
		}

		private void BtnOK_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void TechnicianMode_Click(object sender, RoutedEventArgs e)
		{
			// The technician callback runs first, then Close, which in turn runs Complete, so both
			// always happen in that order.
			OnTechnicianModePressed();
			this.Close();
		}

	}
}
