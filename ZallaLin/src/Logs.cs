/*
 * Wraps one ETW event provider so the rest of the program can write typed events through static
 * methods. A single static provider instance and a set of static event descriptors make up all the
 * shared state. Each EventWrite method pairs one descriptor with the provider. Methods that take
 * several fields first ask the provider whether it is enabled, then hand the descriptor and their
 * arguments to a matching Template method on the provider. Methods that take only a message skip
 * that check and call WriteEvent directly.
 */
using System;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;

namespace ZallaLin
{
    /// <summary>
    /// Holds no instance state, so calls from any thread share the one provider and the same
    /// descriptor fields.
    /// </summary>
    public static class Logs
    {
        /// <summary>
        /// Every EventWrite method writes through this one provider, whose GUID is fixed here; it
        /// is created once, when the class's static fields are first initialized.
        /// </summary>
        internal static EventProviderVersionTwo m_provider =
            new EventProviderVersionTwo(new Guid("541B3CC0-1C64-442E-AC19-BDF13E122A15"));

        #region Event Descriptors
        
        /// <summary>
        /// The EventDescriptor arguments are, in order, event id, version, channel, level, opcode,
        /// task and keywords; level 4 is the ETW informational level. These fields can't be
        /// readonly because every write passes them by ref, and C# rejects a ref to a readonly
        /// static field outside a static constructor.
        /// </summary>
        static private EventDescriptor UACTripped =
            new EventDescriptor(1000, 0, 0x11, 4, 0, 0, 0x4000000000000009);
        static private EventDescriptor TechnicianModeAuthenticated =
            new EventDescriptor(2000, 0, 0x11, 4, 0, 0, 0x4000000000000024);
        /// <summary>
        /// This keyword value is also used by UACSettingsChanged, the three 4000-range setting
        /// events and BlockerModeChanged, so filtering by keyword alone can't select only one of
        /// these events.
        /// </summary>
        static private EventDescriptor ElevationModeChanged =
            new EventDescriptor(3000, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        static private EventDescriptor UACSettingsChanged =
            new EventDescriptor(3001, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        /// <summary>
        /// Uses the same channel and level as the other informational events but has its own
        /// keyword value.
        /// </summary>
        static private EventDescriptor TechnicianModeChanged =
            new EventDescriptor(3003, 0, 0x11, 4, 0, 0, 0x4000000000001002);
        static private EventDescriptor RemoveAdminPrivilegesSettingChanged =
            new EventDescriptor(4000, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        static private EventDescriptor UACLoadingOverlaySettingChanged =
            new EventDescriptor(4001, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        static private EventDescriptor AreLocalTempRequestsDeniedSettingChanged =
            new EventDescriptor(4002, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        /// <summary>
        /// Level 1 is the ETW critical level. The literal is above long.MaxValue, so it is a ulong
        /// and needs an unchecked cast. For example, 0x8000000000000110 becomes the negative long
        /// -9223372036854775536, which keeps the same 64 bits.
        /// </summary>
        static private EventDescriptor AgentRegistrationError =
            new EventDescriptor(5000, 0, 0x10, 1, 0, 0, unchecked((long)0x8000000000000110));
        /// <summary>
        /// Level 2 is the ETW error level; this descriptor differs from AgentRegistrationError in
        /// id, level and one keyword bit.
        /// </summary>
        static private EventDescriptor AgentLoginError =
            new EventDescriptor(5001, 0, 0x10, 2, 0, 0, unchecked((long)0x8000000000000210));
        /// <summary>
        /// The four approval-request descriptors share this keyword and differ only by id (6000 to
        /// 6003).
        /// </summary>
        static private EventDescriptor ApprovalRequestSent =
            new EventDescriptor(6000, 0, 0x11, 4, 0, 0, 0x40000000000000C0);
        static private EventDescriptor ApprovalRequestApproved =
            new EventDescriptor(6001, 0, 0x11, 4, 0, 0, 0x40000000000000C0);
        static private EventDescriptor ApprovalRequestDenied =
            new EventDescriptor(6002, 0, 0x11, 4, 0, 0, 0x40000000000000C0);
        static private EventDescriptor ApprovalRequestDelayed =
            new EventDescriptor(6003, 0, 0x11, 4, 0, 0, 0x40000000000000C0);
        static private EventDescriptor TemporaryUserDeleted =
            new EventDescriptor(7000, 0, 0x11, 4, 0, 0, 0x4000000000000410);
        /// <summary>
        /// This error variant of TemporaryUserDeleted uses level 2, channel 0x10 and the same low
        /// keyword bits, so both events match the same keyword-bit filters.
        /// </summary>
        static private EventDescriptor TemporaryUserDeletedError =
            new EventDescriptor(7001, 0, 0x10, 2, 0, 0, unchecked((long)0x8000000000000410));
        /// <summary>
        /// The four credential-provider descriptors (7002 to 7005) share the low keyword bits
        /// 0xC00; the three error ones use level 2 and the submitted one uses level 4.
        /// </summary>
        static private EventDescriptor CredentialProviderLoadError =
            new EventDescriptor(7002, 0, 0x10, 2, 0, 0, unchecked((long)0x8000000000000C00));
        static private EventDescriptor CredentialProviderCredentialSubmitted =
            new EventDescriptor(7003, 0, 0x11, 4, 0, 0, 0x4000000000000C00);
        static private EventDescriptor CredentialProviderCredentialSubmissionError =
            new EventDescriptor(7004, 0, 0x10, 2, 0, 0, unchecked((long)0x8000000000000C00));
        static private EventDescriptor CredentialProviderCredentialSubmissionReportResultError =
            new EventDescriptor(7005, 0, 0x10, 2, 0, 0, unchecked((long)0x8000000000000C00));
        static private EventDescriptor BlockerModeChanged =
            new EventDescriptor(8000, 0, 0x11, 4, 0, 0, 0x4000000000000012);
        /// <summary>
        /// This is the only descriptor on channel 0x12 and with this keyword value; the other
        /// 8000-range blocker events use channel 0x11.
        /// </summary>
        static private EventDescriptor ProcessCreation =
            new EventDescriptor(8001, 0, 0x12, 4, 0, 0, 0x2000000000002000);
        static private EventDescriptor DriverIsInstalled =
            new EventDescriptor(8002, 0, 0x11, 4, 0, 0, 0x4000000000002000);
        static private EventDescriptor BlockerMatchedRule =
            new EventDescriptor(8003, 0, 0x11, 4, 0, 0, 0x4000000000002000);
        static private EventDescriptor ProcessBlocked =
            new EventDescriptor(8004, 0, 0x11, 4, 0, 0, 0x4000000000002000);

        #endregion

        #region Write Event Methods

        //
        // Logs the time of a newly detected UAC prompt.
        //
        public static bool EventWriteUACTripped(
            string Message,
            string ApplicationFilePath,
            string ApplicationRawPath,
            string ApplicationFileName,
            string ApplicationOriginalFileName,
            string ApplicationFileVersion,
            Int64 ApplicationFileSize,
            string ApplicationProductName,
            string ApplicationProductVersion,
            string ApplicationProductCompany,
            string ApplicationFileDescription,
            string ApplicationFileHash,
            bool ApplicationIsPublisherCertVerified,
            bool ApplicationIsSigned,
            string ApplicationClassId,
            string ApplicationUacTitle,
            string ApplicationArguments,
            Int32 ApplicationVersion,
            string PublisherCertificateSubject,
            string PublisherCertificateIssuer,
            string PublisherCertificateSerialNumber,
            string PublisherCertificateThumbprint,
            string PublisherCertificateValidFrom,
            string PublisherCertificateValidTo,
            bool PublisherCertificateIsVerified,
            bool PublisherCertificateIsSelfSigned,
            string PublisherCertificateVerificationErrorType,
            string PublisherCertificateVerificationErrorMessage,
            string PublisherCertificatePublicKey,
            string PublisherCertificateSignatureAlgorithm,
            Int32 PublisherCertificateRawDataLength,
            string PublisherCertificateSigningTime,
            string UserName,
            string UserDomain,
            bool IsAntivirusEnabled,
            bool IsAntivirusUpToDate,
            bool IsSystemRestoreEnabled,
            bool IsWindowsUpdateEnabled,
            string ElevationMode,
            bool IsTechnicianModeEnabled,
            string EventId,
            string TechnicianModeSessionId,
            string TechnicianModeSessionTechnicianFullName)
        {
            // When the provider reports it is not enabled, nothing is built or written and the
            // method still returns true. A caller therefore can't tell a skipped event from a
            // written one.
            if (!m_provider.IsEnabled())
                return true;

            // The arguments go to the template positionally, in the same order as this method's
            // parameters. Adding, removing or reordering a field here must be matched in the
            // template method's signature.
            return
                m_provider.TemplateUACTrippedTemplate(
                    ref UACTripped,
                    Message,
                    ApplicationFilePath,
                    ApplicationRawPath,
                    ApplicationFileName,
                    ApplicationOriginalFileName,
                    ApplicationFileVersion,
                    ApplicationFileSize,
                    ApplicationProductName,
                    ApplicationProductVersion,
                    ApplicationProductCompany,
                    ApplicationFileDescription,
                    ApplicationFileHash,
                    ApplicationIsPublisherCertVerified,
                    ApplicationIsSigned,
                    ApplicationClassId,
                    ApplicationUacTitle,
                    ApplicationArguments,
                    ApplicationVersion,
                    PublisherCertificateSubject,
                    PublisherCertificateIssuer,
                    PublisherCertificateSerialNumber,
                    PublisherCertificateThumbprint,
                    PublisherCertificateValidFrom,
                    PublisherCertificateValidTo,
                    PublisherCertificateIsVerified,
                    PublisherCertificateIsSelfSigned,
                    PublisherCertificateVerificationErrorType,
                    PublisherCertificateVerificationErrorMessage,
                    PublisherCertificatePublicKey,
                    PublisherCertificateSignatureAlgorithm,
                    PublisherCertificateRawDataLength,
                    PublisherCertificateSigningTime,
                    UserName,
                    UserDomain,
                    IsAntivirusEnabled,
                    IsAntivirusUpToDate,
                    IsSystemRestoreEnabled,
                    IsWindowsUpdateEnabled,
                    ElevationMode,
                    IsTechnicianModeEnabled,
                    EventId,
                    TechnicianModeSessionId,
                    TechnicianModeSessionTechnicianFullName);
        }

        /// <summary>
        /// Writes event 2000 with a session id and technician name beside the message.
        /// </summary>
        public static bool EventWriteTechnicianModeAuthenticated(
            string Message,
            string TechnicianModeSessionId,
            string TechnicianFullName)
        {
            // Same enabled check as the other template-based writers; it returns true without
            // writing.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateTechnicianModeAuthenticatedTemplate(
                    ref TechnicianModeAuthenticated,
                    Message,
                    TechnicianModeSessionId,
                    TechnicianFullName);
        }

        /// <summary>
        /// Writes event 3000, carrying both the previous and the new mode as strings so one event
        /// records the transition.
        /// </summary>
        public static bool EventWriteElevationModeChanged(
            string Message,
            string OldElevationMode,
            string NewElevationMode)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateElevationModeChangedTemplate(
                    ref ElevationModeChanged,
                    Message,
                    OldElevationMode,
                    NewElevationMode);
        }

        /// <summary>
        /// The four integer arguments are forwarded unchanged; this method does no range check on
        /// them, so any int value is written as given.
        /// </summary>
        public static bool EventWriteUACSettingsChanged(
            string Message,
            string Mode,
            int EnableLUA,
            int ConsentPromptBehaviorAdmin,
            int ConsentPromptBehaviorUser,
            int PromptOnSecureDesktop,
            string NeedsRestart)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateUACSettingsChangedTemplate(
                    ref UACSettingsChanged,
                    Message,
                    Mode,
                    EnableLUA,
                    ConsentPromptBehaviorAdmin,
                    ConsentPromptBehaviorUser,
                    PromptOnSecureDesktop,
                    NeedsRestart);
        }

        /// <summary>
        /// The only writer here that records who made the change (changedBy) next to an enabled
        /// flag; it uses event 3003.
        /// </summary>
        public static bool EventWriteTechnicianModeChanged(
            string Message,
            bool isEnabled,
            string changedBy)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateTechnicianModeChangedTemplate(
                    ref TechnicianModeChanged,
                    Message,
                    isEnabled,
                    changedBy);
        }

        /// <summary>
        /// Unlike the template-based writers, this calls WriteEvent with no IsEnabled check, so its
        /// return value comes from the provider even when no session is listening.
        /// </summary>
        public static bool EventWriteRemoveAdminPrivilegesSettingChanged(string Message)
        {
            return m_provider.WriteEvent(ref RemoveAdminPrivilegesSettingChanged, Message);
        }

        /// <summary>
        /// Same single-message path as the other setting writers, using event 4001.
        /// </summary>
        public static bool EventWriteUACLoadingOverlaySettingChanged(string Message)
        {
            return m_provider.WriteEvent(ref UACLoadingOverlaySettingChanged, Message);
        }

        /// <summary>
        /// Same single-message path, using event 4002.
        /// </summary>
        public static bool EventWriteAreLocalTempRequestsDeniedSettingChanged(string Message)
        {
            return m_provider.WriteEvent(ref AreLocalTempRequestsDeniedSettingChanged, Message);
        }


        /// <summary>
        /// Writes the level-1 registration error with only a message; like the other single-message
        /// writers, it has no enabled check.
        /// </summary>
        public static bool EventWriteAgentRegistrationError(string Message)
        {
            return m_provider.WriteEvent(ref AgentRegistrationError, Message);
        }

        /// <summary>
        /// Writes the level-2 login error with only a message.
        /// </summary>
        public static bool EventWriteAgentLoginError(string Message)
        {
            return m_provider.WriteEvent(ref AgentLoginError, Message);
        }

        //
        // Logs the time of a submission of a request for an approval.
        //
        public static bool EventWriteApprovalRequestSent(
            string Message,
            string EventId,
            string RequestId)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateApprovalRequestSentTemplate(
                    ref ApprovalRequestSent,
                    Message,
                    EventId,
                    RequestId);
        }

        /// <summary>
        /// Approved and denied events take the same four strings and differ only in the descriptor
        /// and template used.
        /// </summary>
        public static bool EventWriteApprovalRequestApproved(
            string Message,
            string EventId,
            string RequestId,
            string Outcome)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateApprovalRequestApprovedTemplate(
                    ref ApprovalRequestApproved,
                    Message,
                    EventId,
                    RequestId,
                    Outcome);
        }

        /// <summary>
        /// Mirrors the approved writer but uses event 6002.
        /// </summary>
        public static bool EventWriteApprovalRequestDenied(
            string Message,
            string EventId,
            string RequestId,
            string Outcome)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateApprovalRequestDeniedTemplate(
                    ref ApprovalRequestDenied,
                    Message,
                    EventId,
                    RequestId,
                    Outcome);
        }

        /// <summary>
        /// Unlike approved and denied, the delayed event carries no outcome string.
        /// </summary>
        public static bool EventWriteApprovalRequestDelayed(
            string Message,
            string EventId,
            string RequestId)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateApprovalRequestDelayedTemplate(
                    ref ApprovalRequestDelayed,
                    Message,
                    EventId,
                    RequestId);
        }

        /// <summary>
        /// Success and error variants take identical user fields (SID, domain, name), so a caller
        /// can report either outcome with the same data.
        /// </summary>
        public static bool EventWriteTemporaryUserDeleted(
            string Message,
            string UserSid,
            string UserDomain,
            string UserName)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateTemporaryUserDeletedTemplate(
                    ref TemporaryUserDeleted,
                    Message,
                    UserSid,
                    UserDomain,
                    UserName);
        }

        /// <summary>
        /// Writes event 7001 at level 2 with the same user fields as the success event.
        /// </summary>
        public static bool EventWriteTemporaryUserDeletedError(
            string Message,
            string UserSid,
            string UserDomain,
            string UserName)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateTemporaryUserDeletedErrorTemplate(
                    ref TemporaryUserDeletedError,
                    Message,
                    UserSid,
                    UserDomain,
                    UserName);
        }

        /// <summary>
        /// Single-message writer for event 7002; it writes without an enabled check.
        /// </summary>
        public static bool EventWriteCredentialProviderLoadError(string Message)
        {
            return m_provider.WriteEvent(ref CredentialProviderLoadError, Message);
        }

        /// <summary>
        /// Records the user name of a submitted credential with event 7003.
        /// </summary>
        public static bool EventWriteCredentialProviderCredentialSubmitted(
            string Message,
            string UserName)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateCredentialProviderCredentialSubmittedTemplate(
                    ref CredentialProviderCredentialSubmitted,
                    Message,
                    UserName);
        }

        /// <summary>
        /// Carries one status string beside the message; the report-result variant below adds a
        /// sub-status.
        /// </summary>
        public static bool EventWriteCredentialProviderCredentialSubmissionError(
            string Message,
            string StatusMessage)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateCredentialProviderCredentialSubmissionErrorTemplate(
                    ref CredentialProviderCredentialSubmissionError,
                    Message,
                    StatusMessage);
        }

        /// <summary>
        /// Writes event 7005 with both a status and a sub-status string.
        /// </summary>
        public static bool EventWriteCredentialProviderCredentialSubmissionReportResultError(
            string Message,
            string StatusMessage,
            string SubStatusMessage)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateCredentialProviderCredentialSubmissionReportResultErrorTemplate(
                    ref CredentialProviderCredentialSubmissionReportResultError,
                    Message,
                    StatusMessage,
                    SubStatusMessage);
        }

        /// <summary>
        /// Records the old and new blocker mode as one transition event, 8000.
        /// </summary>
        public static bool EventWriteBlockerModeChanged(
            string Message,
            string OldBlockerMode,
            string NewBlockerMode)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateBlockerModeChangedTemplate(
                    ref BlockerModeChanged,
                    Message,
                    OldBlockerMode,
                    NewBlockerMode);
        }

        /// <summary>
        /// Takes the same process and parent-process fields as BlockerMatchedRule and
        /// ProcessBlocked but has no MatchedRuleId, so CommandLine is the fifteenth value passed
        /// here and the sixteenth in those two.
        /// </summary>
        public static bool EventWriteProcessCreation(
            string Message,
            string ProcessFilePath,
            string ProcessFileName,
            string ProcessMD5Hash,
            string ProcessSHA256Hash,
            string ProcessWindowsUserName,
            string ParentProcessFilePath,
            string ParentProcessFileName,
            string ParentProcessMD5Hash,
            string ParentProcessSHA256Hash,
            bool IsTechnicianModeEnabled,
            string BlockerMode,
            string Outcome,
            string OutcomeReason,
            string CommandLine,
            string EventId)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateProcessCreationTemplate(
                    ref ProcessCreation,
                    Message,
                    ProcessFilePath,
                    ProcessFileName,
                    ProcessMD5Hash,
                    ProcessSHA256Hash,
                    ProcessWindowsUserName,
                    ParentProcessFilePath,
                    ParentProcessFileName,
                    ParentProcessMD5Hash,
                    ParentProcessSHA256Hash,
                    IsTechnicianModeEnabled,
                    BlockerMode,
                    Outcome,
                    OutcomeReason,
                    CommandLine,
                    EventId);
        }

        /// <summary>
        /// Writes event 8002 with the driver version as a plain string.
        /// </summary>
        public static bool EventWriteDriverIsInstalled(
            string Message,
            string DriverVersion)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateDriverIsInstalledTemplate(
                    ref DriverIsInstalled,
                    Message,
                    DriverVersion);
        }

        /// <summary>
        /// Has the same parameter list as ProcessBlocked; only the descriptor (8003 versus 8004)
        /// and the template differ.
        /// </summary>
        public static bool EventWriteBlockerMatchedRule(
            string Message,
            string ProcessFilePath,
            string ProcessFileName,
            string ProcessMD5Hash,
            string ProcessSHA256Hash,
            string ProcessWindowsUserName,
            string ParentProcessFilePath,
            string ParentProcessFileName,
            string ParentProcessMD5Hash,
            string ParentProcessSHA256Hash,
            bool IsTechnicianModeEnabled,
            string BlockerMode,
            string Outcome,
            string OutcomeReason,
            string MatchedRuleId,
            string CommandLine,
            string EventId)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            return
                m_provider.TemplateBlockerMatchedRuleTemplate(
                    ref BlockerMatchedRule,
                    Message,
                    ProcessFilePath,
                    ProcessFileName,
                    ProcessMD5Hash,
                    ProcessSHA256Hash,
                    ProcessWindowsUserName,
                    ParentProcessFilePath,
                    ParentProcessFileName,
                    ParentProcessMD5Hash,
                    ParentProcessSHA256Hash,
                    IsTechnicianModeEnabled,
                    BlockerMode,
                    Outcome,
                    OutcomeReason,
                    MatchedRuleId,
                    CommandLine,
                    EventId);
        }

        /// <summary>
        /// Writes event 8004 with the matched rule id placed between OutcomeReason and CommandLine.
        /// </summary>
        public static bool EventWriteProcessBlocked(
            string Message,
            string ProcessFilePath,
            string ProcessFileName,
            string ProcessMD5Hash,
            string ProcessSHA256Hash,
            string ProcessWindowsUserName,
            string ParentProcessFilePath,
            string ParentProcessFileName,
            string ParentProcessMD5Hash,
            string ParentProcessSHA256Hash,
            bool IsTechnicianModeEnabled,
            string BlockerMode,
            string Outcome,
            string OutcomeReason,
            string MatchedRuleId,
            string CommandLine,
            string EventId)
        {
            // Skips the template call when the provider is disabled.
            if (!m_provider.IsEnabled())
                return true;

            // Forwards all seventeen values in parameter order; if the field order changes, this
            // call, the template and the BlockerMatchedRule writer must stay consistent.
            return
                m_provider.TemplateProcessBlockedTemplate(
                    ref ProcessBlocked,
                    Message,
                    ProcessFilePath,
                    ProcessFileName,
                    ProcessMD5Hash,
                    ProcessSHA256Hash,
                    ProcessWindowsUserName,
                    ParentProcessFilePath,
                    ParentProcessFileName,
                    ParentProcessMD5Hash,
                    ParentProcessSHA256Hash,
                    IsTechnicianModeEnabled,
                    BlockerMode,
                    Outcome,
                    OutcomeReason,
                    MatchedRuleId,
                    CommandLine,
                    EventId);
        }

        #endregion
    }
}
