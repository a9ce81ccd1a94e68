using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Text;

namespace ZallaLin
{
    /// <summary>
    /// The provider class that goes with Logs: each Template method packs its fields, in the order
    /// given, into EventData records and writes them with the descriptor. Strings are written as
    /// null-terminated UTF-16, bools as 4-byte ints, ints and longs as themselves.
    /// </summary>
    internal class EventProviderVersionTwo : EventProvider
    {
        internal EventProviderVersionTwo(Guid id)
            : base(id)
        { }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            [FieldOffset(0)]
            internal ulong DataPointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        }

        private bool Write(ref EventDescriptor eventDescriptor, params object[] fields)
        {
            var handles = new GCHandle[fields.Length + 1];
            try
            {
                var data = new EventData[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    byte[] bytes;
                    switch (fields[i])
                    {
                        case bool b: bytes = BitConverter.GetBytes(b ? 1 : 0); break;
                        case int n: bytes = BitConverter.GetBytes(n); break;
                        case long l: bytes = BitConverter.GetBytes(l); break;
                        default: bytes = Encoding.Unicode.GetBytes((fields[i] as string ?? "") + "\0"); break;
                    }
                    handles[i] = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    data[i].DataPointer = (ulong)handles[i].AddrOfPinnedObject().ToInt64();
                    data[i].Size = (uint)bytes.Length;
                }
                handles[fields.Length] = GCHandle.Alloc(data, GCHandleType.Pinned);
                return WriteEvent(ref eventDescriptor, fields.Length, handles[fields.Length].AddrOfPinnedObject());
            }
            finally
            {
                foreach (var handle in handles)
                    if (handle.IsAllocated)
                        handle.Free();
            }
        }

        internal bool TemplateUACTrippedTemplate(ref EventDescriptor eventDescriptor, string Message, string ApplicationFilePath, string ApplicationRawPath, string ApplicationFileName, string ApplicationOriginalFileName, string ApplicationFileVersion, Int64 ApplicationFileSize, string ApplicationProductName, string ApplicationProductVersion, string ApplicationProductCompany, string ApplicationFileDescription, string ApplicationFileHash, bool ApplicationIsPublisherCertVerified, bool ApplicationIsSigned, string ApplicationClassId, string ApplicationUacTitle, string ApplicationArguments, Int32 ApplicationVersion, string PublisherCertificateSubject, string PublisherCertificateIssuer, string PublisherCertificateSerialNumber, string PublisherCertificateThumbprint, string PublisherCertificateValidFrom, string PublisherCertificateValidTo, bool PublisherCertificateIsVerified, bool PublisherCertificateIsSelfSigned, string PublisherCertificateVerificationErrorType, string PublisherCertificateVerificationErrorMessage, string PublisherCertificatePublicKey, string PublisherCertificateSignatureAlgorithm, Int32 PublisherCertificateRawDataLength, string PublisherCertificateSigningTime, string UserName, string UserDomain, bool IsAntivirusEnabled, bool IsAntivirusUpToDate, bool IsSystemRestoreEnabled, bool IsWindowsUpdateEnabled, string ElevationMode, bool IsTechnicianModeEnabled, string EventId, string TechnicianModeSessionId, string TechnicianModeSessionTechnicianFullName)
        {
            return Write(ref eventDescriptor, Message, ApplicationFilePath, ApplicationRawPath, ApplicationFileName, ApplicationOriginalFileName, ApplicationFileVersion, ApplicationFileSize, ApplicationProductName, ApplicationProductVersion, ApplicationProductCompany, ApplicationFileDescription, ApplicationFileHash, ApplicationIsPublisherCertVerified, ApplicationIsSigned, ApplicationClassId, ApplicationUacTitle, ApplicationArguments, ApplicationVersion, PublisherCertificateSubject, PublisherCertificateIssuer, PublisherCertificateSerialNumber, PublisherCertificateThumbprint, PublisherCertificateValidFrom, PublisherCertificateValidTo, PublisherCertificateIsVerified, PublisherCertificateIsSelfSigned, PublisherCertificateVerificationErrorType, PublisherCertificateVerificationErrorMessage, PublisherCertificatePublicKey, PublisherCertificateSignatureAlgorithm, PublisherCertificateRawDataLength, PublisherCertificateSigningTime, UserName, UserDomain, IsAntivirusEnabled, IsAntivirusUpToDate, IsSystemRestoreEnabled, IsWindowsUpdateEnabled, ElevationMode, IsTechnicianModeEnabled, EventId, TechnicianModeSessionId, TechnicianModeSessionTechnicianFullName);
        }

        internal bool TemplateTechnicianModeAuthenticatedTemplate(ref EventDescriptor eventDescriptor, string Message, string TechnicianModeSessionId, string TechnicianFullName)
        {
            return Write(ref eventDescriptor, Message, TechnicianModeSessionId, TechnicianFullName);
        }

        internal bool TemplateElevationModeChangedTemplate(ref EventDescriptor eventDescriptor, string Message, string OldElevationMode, string NewElevationMode)
        {
            return Write(ref eventDescriptor, Message, OldElevationMode, NewElevationMode);
        }

        internal bool TemplateUACSettingsChangedTemplate(ref EventDescriptor eventDescriptor, string Message, string Mode, int EnableLUA, int ConsentPromptBehaviorAdmin, int ConsentPromptBehaviorUser, int PromptOnSecureDesktop, string NeedsRestart)
        {
            return Write(ref eventDescriptor, Message, Mode, EnableLUA, ConsentPromptBehaviorAdmin, ConsentPromptBehaviorUser, PromptOnSecureDesktop, NeedsRestart);
        }

        internal bool TemplateTechnicianModeChangedTemplate(ref EventDescriptor eventDescriptor, string Message, bool isEnabled, string changedBy)
        {
            return Write(ref eventDescriptor, Message, isEnabled, changedBy);
        }

        internal bool TemplateApprovalRequestSentTemplate(ref EventDescriptor eventDescriptor, string Message, string EventId, string RequestId)
        {
            return Write(ref eventDescriptor, Message, EventId, RequestId);
        }

        internal bool TemplateApprovalRequestApprovedTemplate(ref EventDescriptor eventDescriptor, string Message, string EventId, string RequestId, string Outcome)
        {
            return Write(ref eventDescriptor, Message, EventId, RequestId, Outcome);
        }

        internal bool TemplateApprovalRequestDeniedTemplate(ref EventDescriptor eventDescriptor, string Message, string EventId, string RequestId, string Outcome)
        {
            return Write(ref eventDescriptor, Message, EventId, RequestId, Outcome);
        }

        internal bool TemplateApprovalRequestDelayedTemplate(ref EventDescriptor eventDescriptor, string Message, string EventId, string RequestId)
        {
            return Write(ref eventDescriptor, Message, EventId, RequestId);
        }

        internal bool TemplateTemporaryUserDeletedTemplate(ref EventDescriptor eventDescriptor, string Message, string UserSid, string UserDomain, string UserName)
        {
            return Write(ref eventDescriptor, Message, UserSid, UserDomain, UserName);
        }

        internal bool TemplateTemporaryUserDeletedErrorTemplate(ref EventDescriptor eventDescriptor, string Message, string UserSid, string UserDomain, string UserName)
        {
            return Write(ref eventDescriptor, Message, UserSid, UserDomain, UserName);
        }

        internal bool TemplateCredentialProviderCredentialSubmittedTemplate(ref EventDescriptor eventDescriptor, string Message, string UserName)
        {
            return Write(ref eventDescriptor, Message, UserName);
        }

        internal bool TemplateCredentialProviderCredentialSubmissionErrorTemplate(ref EventDescriptor eventDescriptor, string Message, string StatusMessage)
        {
            return Write(ref eventDescriptor, Message, StatusMessage);
        }

        internal bool TemplateCredentialProviderCredentialSubmissionReportResultErrorTemplate(ref EventDescriptor eventDescriptor, string Message, string StatusMessage, string SubStatusMessage)
        {
            return Write(ref eventDescriptor, Message, StatusMessage, SubStatusMessage);
        }

        internal bool TemplateBlockerModeChangedTemplate(ref EventDescriptor eventDescriptor, string Message, string OldBlockerMode, string NewBlockerMode)
        {
            return Write(ref eventDescriptor, Message, OldBlockerMode, NewBlockerMode);
        }

        internal bool TemplateProcessCreationTemplate(ref EventDescriptor eventDescriptor, string Message, string ProcessFilePath, string ProcessFileName, string ProcessMD5Hash, string ProcessSHA256Hash, string ProcessWindowsUserName, string ParentProcessFilePath, string ParentProcessFileName, string ParentProcessMD5Hash, string ParentProcessSHA256Hash, bool IsTechnicianModeEnabled, string BlockerMode, string Outcome, string OutcomeReason, string CommandLine, string EventId)
        {
            return Write(ref eventDescriptor, Message, ProcessFilePath, ProcessFileName, ProcessMD5Hash, ProcessSHA256Hash, ProcessWindowsUserName, ParentProcessFilePath, ParentProcessFileName, ParentProcessMD5Hash, ParentProcessSHA256Hash, IsTechnicianModeEnabled, BlockerMode, Outcome, OutcomeReason, CommandLine, EventId);
        }

        internal bool TemplateDriverIsInstalledTemplate(ref EventDescriptor eventDescriptor, string Message, string DriverVersion)
        {
            return Write(ref eventDescriptor, Message, DriverVersion);
        }

        internal bool TemplateBlockerMatchedRuleTemplate(ref EventDescriptor eventDescriptor, string Message, string ProcessFilePath, string ProcessFileName, string ProcessMD5Hash, string ProcessSHA256Hash, string ProcessWindowsUserName, string ParentProcessFilePath, string ParentProcessFileName, string ParentProcessMD5Hash, string ParentProcessSHA256Hash, bool IsTechnicianModeEnabled, string BlockerMode, string Outcome, string OutcomeReason, string MatchedRuleId, string CommandLine, string EventId)
        {
            return Write(ref eventDescriptor, Message, ProcessFilePath, ProcessFileName, ProcessMD5Hash, ProcessSHA256Hash, ProcessWindowsUserName, ParentProcessFilePath, ParentProcessFileName, ParentProcessMD5Hash, ParentProcessSHA256Hash, IsTechnicianModeEnabled, BlockerMode, Outcome, OutcomeReason, MatchedRuleId, CommandLine, EventId);
        }

        internal bool TemplateProcessBlockedTemplate(ref EventDescriptor eventDescriptor, string Message, string ProcessFilePath, string ProcessFileName, string ProcessMD5Hash, string ProcessSHA256Hash, string ProcessWindowsUserName, string ParentProcessFilePath, string ParentProcessFileName, string ParentProcessMD5Hash, string ParentProcessSHA256Hash, bool IsTechnicianModeEnabled, string BlockerMode, string Outcome, string OutcomeReason, string MatchedRuleId, string CommandLine, string EventId)
        {
            return Write(ref eventDescriptor, Message, ProcessFilePath, ProcessFileName, ProcessMD5Hash, ProcessSHA256Hash, ProcessWindowsUserName, ParentProcessFilePath, ParentProcessFileName, ParentProcessMD5Hash, ParentProcessSHA256Hash, IsTechnicianModeEnabled, BlockerMode, Outcome, OutcomeReason, MatchedRuleId, CommandLine, EventId);
        }
    }
}
