/*
 * Turns the boxed payloads of many agent events into log entries. Each handler casts its object
 * argument to the payload type it expects, reads the fields, replaces most missing values with an
 * empty string, -1 or false, and calls one Logs.EventWrite method. Most handlers pass a readable
 * multi-line message built by the nested MessageFormatter from Header, Row, Spacer and PlainText
 * parts, followed by the same values again as separate arguments. The simpler handlers build a
 * one-line message with string interpolation instead. The handlers share no state except the UAC
 * mode display map, which is only read here, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using QuaroMex.Entities;
using ZallaLin;

namespace QuaroMex.Adapters.Logging
{
    /// <summary>
    /// Each public method overrides an event handler of the IPort base class and takes its data as
    /// a plain object. A payload of the wrong type fails at the cast with an InvalidCastException
    /// before anything is logged.
    /// </summary>
    public class WindowsEvent : IPort
    {
        /// <summary>
        /// Maps UAC mode keys to the text shown in the settings-changed message, e.g. "onDimmed"
        /// becomes "(On) Dimmed". Lookups use the default ordinal, case-sensitive string
        /// comparison, so "OnDimmed" would not match.
        /// </summary>
        private Dictionary<string, string> STRING_TO_PRESENTABLE_UAC_MODE_STRING_MAP = new Dictionary<string, string>
        {
            {"onNotDimmed", "(On) Not Dimmed"},
            {"onDimmed", "(On) Dimmed"},
            {"onMaximum", "(On) Maximum"}
        };

        /// <summary>
        /// Nothing to set up here; the only state is the mode map, which its field initializer
        /// fills before this body runs.
        /// </summary>
        public WindowsEvent()
        {
        }

        /// <summary>
        /// Logs a UAC prompt event together with the triggering file, its publisher certificate,
        /// the user, the machine's security state and any technician mode session.
        /// </summary>
        public override void UACTripped(Object boxedPayload)
        {
            // The object must be a UacTrippedPayload; every value below is read from it.
            UacTrippedPayload payload = (UacTrippedPayload) boxedPayload;

            // Data and Trigger are dereferenced directly from here on, so both must be non-null;
            // only the individual values fall back to empty strings.
            string filePath = payload.Data.Trigger.FilePath ?? string.Empty;
            string rawPath = payload.Data.RawPath ?? string.Empty;
            string fileName = payload.Data.Trigger.FileName ?? string.Empty;
            string originalFileName = payload.Data.Trigger.OriginalFileName ?? string.Empty;
            string fileVersion = payload.Data.Trigger.FileVersion ?? string.Empty;
            // -1 marks an unknown size, so it cannot be mistaken for a real zero-byte file.
            long fileSize = payload.Data.Trigger?.FileSize ?? -1;
            string productName = payload.Data.Trigger.ProductName ?? string.Empty;
            string productVerson = payload.Data.Trigger.ProductVersion ?? string.Empty;
            string productCompany = payload.Data.Trigger.ProductCompany ?? string.Empty;
            string fileDescription = payload.Data.Trigger.FileDescription ?? string.Empty;
            string fileHash = payload.Data.Trigger.FileHash ?? string.Empty;
            // A missing flag reads as false, so "unknown" and "not verified" look the same in the
            // log.
            bool isPublisherCertVerified = payload.Data.Trigger?.IsPublisherCertVerified ?? false;
            bool isSigned = payload.Data.Trigger?.IsSigned ?? false;
            string classId = payload.Data.Trigger.ClassId ?? string.Empty;
            string uacTitle = payload.Data.Trigger.UacTitle ?? string.Empty;
            string arguments = payload.Data.Trigger.Arguments ?? string.Empty;
            int version = payload.Data.Trigger?.Version ?? -1;

            // PublisherCertInfo may be absent, as with an unsigned file; each certificate value
            // then takes its default: empty strings, false for both flags and -1 for
            // RawDataLength.
            string certificateSubject = payload.Data.Trigger.PublisherCertInfo?.Subject ?? string.Empty;
            string certificateIssuer = payload.Data.Trigger.PublisherCertInfo?.Issuer ?? string.Empty;
            string serialNumber = payload.Data.Trigger.PublisherCertInfo?.SerialNumber ?? string.Empty;
            string thumbprint = payload.Data.Trigger.PublisherCertInfo?.Thumbprint ?? string.Empty;
            string validFrom = payload.Data.Trigger.PublisherCertInfo?.ValidFrom ?? string.Empty;
            string validTo = payload.Data.Trigger.PublisherCertInfo?.ValidTo ?? string.Empty;
            bool isVerified = payload.Data.Trigger.PublisherCertInfo?.IsVerified ?? false;
            bool isSelfSigned = payload.Data.Trigger.PublisherCertInfo?.IsSelfSigned ?? false;
            string verificationErrorType = payload.Data.Trigger.PublisherCertInfo?.VerificationErrorType ?? string.Empty;
            string verificationErrorMessage = payload.Data.Trigger.PublisherCertInfo?.VerificationErrorMessage ?? string.Empty;
            string publicKey = payload.Data.Trigger.PublisherCertInfo?.PublicKey ?? string.Empty;
            string signatureAlgorithm = payload.Data.Trigger.PublisherCertInfo?.SignatureAlgorithm ?? string.Empty;
            // -1 again separates "no certificate data" from a real length of zero.
            int rawDataLength = payload.Data.Trigger.PublisherCertInfo?.RawDataLength ?? -1;
            string signingTime = payload.Data.Trigger.PublisherCertInfo?.SigningTime ?? string.Empty;

            // User is dereferenced without a null check, so it must be present.
            string userName = payload.Data.User.Name ?? string.Empty;
            string userDomain = payload.Data.User.Domain ?? string.Empty;

            // ComputerSecurityInfo may be absent; all four flags then read as false.
            bool isAntivirusEnabled = payload.Data.ComputerSecurityInfo?.isAntivirusEnabled ?? false;
            bool isAntivirusUpToDate = payload.Data.ComputerSecurityInfo?.isAntivirusUpToDate ?? false;
            bool isSystemRestoreEnabled = payload.Data.ComputerSecurityInfo?.isSystemRestoreEnabled ?? false;
            bool isWindowsUpdateEnabled = payload.Data.ComputerSecurityInfo?.isWindowsUpdateEnabled ?? false;

            string elevationMode = payload.Data.ElevationMode ?? string.Empty;

            bool isTechnicianModeEnabled = payload.Data?.IsTechnicianModeEnabled ?? false;

            string eventId = payload.EventId ?? string.Empty;
            // With no active session, both technician values hold this explanatory sentence
            // instead of an empty string, so readers of the log can see why the values are blank.
            string technicianSessionID = payload.Data.TechnicianModeSession?.Id ?? "No technician mode session is active.";
            string technicianFullName = payload.Data.TechnicianModeSession?.TechnicianFullName ?? "No technician mode session is active.";

            // The message is grouped into Application, Publisher Certificate and User sections,
            // each starting on a new line after a Spacer; the security and session rows that
            // follow have no header of their own. After the message, the same values are passed
            // one by one in the order the Logs method takes them, so adding a field means changing
            // both lists.
            Logs.EventWriteUACTripped(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Header("Application"),
                    new MessageFormatter.Row("File Path", filePath),
                    new MessageFormatter.Row("Raw Path", rawPath),
                    new MessageFormatter.Row("File Name", fileName),
                    new MessageFormatter.Row("Original File Name", originalFileName),
                    new MessageFormatter.Row("File Version", fileVersion),
                    new MessageFormatter.Row("File Size", fileSize),
                    new MessageFormatter.Row("Product Name", productName),
                    new MessageFormatter.Row("Product Verson", productVerson),
                    new MessageFormatter.Row("Product Company", productCompany),
                    new MessageFormatter.Row("File Description", fileDescription),
                    new MessageFormatter.Row("File Hash", fileHash),
                    new MessageFormatter.Row("Is Publisher Certificate Verified", isPublisherCertVerified),
                    new MessageFormatter.Row("Is Signed", isSigned),
                    new MessageFormatter.Row("Class ID", classId),
                    new MessageFormatter.Row("UAC Title", uacTitle),
                    new MessageFormatter.Row("Arguments", arguments),
                    new MessageFormatter.Row("Version", version),

                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Header("Publisher Certificate"),
                    new MessageFormatter.Row("Subject", certificateSubject),
                    new MessageFormatter.Row("Issuer", certificateIssuer),
                    new MessageFormatter.Row("Serial Number", serialNumber),
                    new MessageFormatter.Row("Thumbprint", thumbprint),
                    new MessageFormatter.Row("Valid From", validFrom),
                    new MessageFormatter.Row("Valid To", validTo),
                    new MessageFormatter.Row("Is Verified", isVerified),
                    new MessageFormatter.Row("Is Self Signed", isSelfSigned),
                    new MessageFormatter.Row("Verification Error Type", verificationErrorType),
                    new MessageFormatter.Row("Verification Error Message", verificationErrorMessage),
                    new MessageFormatter.Row("Public Key", publicKey),
                    new MessageFormatter.Row("Signature Algorithm", signatureAlgorithm),
                    new MessageFormatter.Row("Raw Data Length", rawDataLength),
                    new MessageFormatter.Row("Signing Time", signingTime),

                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Header("User"),
                    new MessageFormatter.Row("Name", userName),
                    new MessageFormatter.Row("Domain", userDomain),

                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Is Antivirus Enabled", isAntivirusEnabled),
                    new MessageFormatter.Row("Is Antivirus Up-to-Date", isAntivirusUpToDate),
                    new MessageFormatter.Row("Is System Restore Enabled", isSystemRestoreEnabled),
                    new MessageFormatter.Row("Is Windows Update Enabled", isWindowsUpdateEnabled),
                    new MessageFormatter.Row("Elevation Mode", elevationMode),
                    new MessageFormatter.Row("Is Technician Mode Enabled", isTechnicianModeEnabled),
                    new MessageFormatter.Row("Event ID", eventId),
                    new MessageFormatter.Row("Technician Mode Session ID", technicianSessionID),
                    new MessageFormatter.Row("Technician Mode Session Technician Full Name", technicianFullName)

                ),
                filePath,
                rawPath,
                fileName,
                originalFileName,
                fileVersion,
                fileSize,
                productName,
                productVerson,
                productCompany,
                fileDescription,
                fileHash,
                isPublisherCertVerified,
                isSigned,
                classId,
                uacTitle,
                arguments,
                version,
                certificateSubject,
                certificateIssuer,
                serialNumber,
                thumbprint,
                validFrom,
                validTo,
                isVerified,
                isSelfSigned,
                verificationErrorType,
                verificationErrorMessage,
                publicKey,
                signatureAlgorithm,
                rawDataLength,
                signingTime,
                userName,
                userDomain,
                isAntivirusEnabled,
                isAntivirusUpToDate,
                isSystemRestoreEnabled,
                isWindowsUpdateEnabled,
                elevationMode,
                isTechnicianModeEnabled,
                eventId,
                technicianSessionID,
                technicianFullName
            );
        }



        /// <summary>
        /// Logs a process that the blocker stopped, together with its parent process, the matched
        /// rule and the outcome.
        /// </summary>
        public override void ProcessBlocked(Object boxedPayload)
        {
            AutoBlockerProcessBlockedPayload payload = (AutoBlockerProcessBlockedPayload) boxedPayload;


            // Process and ParentProcess are dereferenced directly and must both be non-null; only
            // their string values default to empty.
            string processFilePath = payload.Data.Process.ProcessFilePath ?? string.Empty;
            string processFileName = payload.Data.Process.ProcessFileName ?? string.Empty;
            string processMD5Hash = payload.Data.Process.ProcessMD5Hash ?? string.Empty;
            string processSHA256Hash = payload.Data.Process.ProcessSHA256Hash ?? string.Empty;
            
            string parentProcessFilePath = payload.Data.ParentProcess.ProcessFilePath ?? string.Empty;
            string parentProcessFileName = payload.Data.ParentProcess.ProcessFileName ?? string.Empty;
            string parentProcessMD5Hash = payload.Data.ParentProcess.ProcessMD5Hash ?? string.Empty;
            string parentProcessSHA256Hash = payload.Data.ParentProcess.ProcessSHA256Hash ?? string.Empty;
            
            // Blocker mode is passed to Logs as its own argument but does not appear in the
            // message text.
            string blockerMode = payload.Data.AutoBlockerMode ?? string.Empty;
            
            string outcome = payload.Data.Outcome ?? string.Empty;
            string outcomeReason = payload.Data.OutcomeReason ?? string.Empty;
            
            // Data is already dereferenced above, so the null-conditional here can only cover a
            // null IsTechnicianModeEnabled value.
            bool isTechnicianModeEnabled = payload.Data?.IsTechnicianModeEnabled ?? false;
            
            string processWindowsUsername = payload.Data?.ProcessWindowsUserName ?? string.Empty;

            string eventId = payload.EventId ?? string.Empty;

            // These two keep no default, so a null passes to Logs unchanged and its row shows only
            // "Label: ".
            var matchedRuleId = payload.Data.MatchedRuleId;
            var commandLine = payload.Data.CommandLine;

            // The message starts with the matched rule id, while the separate arguments put it
            // near the end; the two orders are independent. Event id is passed as an argument
            // only, not as a row.
            Logs.EventWriteProcessBlocked(
                MessageFormatter.GenerateMessage(

                    new MessageFormatter.Row("Matched rule id", matchedRuleId),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Process File Path", processFilePath),
                    new MessageFormatter.Row("Process File Name", processFileName),
                    new MessageFormatter.Row("Process File MD5 Hash", processMD5Hash),
                    new MessageFormatter.Row("Process File SHA256 Hash", processSHA256Hash),
                    new MessageFormatter.Row("Command Line", commandLine),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Parent Process File Path", parentProcessFilePath),
                    new MessageFormatter.Row("Parent Process File Name", parentProcessFileName),
                    new MessageFormatter.Row("Parent Process File MD5 Hash", parentProcessMD5Hash),
                    new MessageFormatter.Row("Parent Process File SHA256 Hash", parentProcessSHA256Hash),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Is Technician Mode Enabled", isTechnicianModeEnabled),
                    new MessageFormatter.Row("Outcome", outcome),
                    new MessageFormatter.Row("Outcome reason", outcomeReason),
                    new MessageFormatter.Row("Process Windows User name", processWindowsUsername)

                ),
                processFilePath,
                processFileName,
                processMD5Hash,
                processSHA256Hash,
                processWindowsUsername,
                parentProcessFilePath,
                parentProcessFileName,
                parentProcessMD5Hash,
                parentProcessSHA256Hash,
                isTechnicianModeEnabled,
                blockerMode,
                outcome,
                outcomeReason,
                matchedRuleId,
                commandLine,
                eventId
            );

        }


        /// <summary>
        /// Reads the same fields as ProcessBlocked, from an AutoBlockerMatchedRulePayload, and
        /// writes through the matched-rule Logs method instead, with the same message layout and
        /// argument order.
        /// </summary>
        public override void MatchedRule(Object boxedPayload)
        {
            AutoBlockerMatchedRulePayload payload = (AutoBlockerMatchedRulePayload)boxedPayload;


            string processFilePath = payload.Data.Process.ProcessFilePath ?? string.Empty;
            string processFileName = payload.Data.Process.ProcessFileName ?? string.Empty;
            string processMD5Hash = payload.Data.Process.ProcessMD5Hash ?? string.Empty;
            string processSHA256Hash = payload.Data.Process.ProcessSHA256Hash ?? string.Empty;

            string parentProcessFilePath = payload.Data.ParentProcess.ProcessFilePath ?? string.Empty;
            string parentProcessFileName = payload.Data.ParentProcess.ProcessFileName ?? string.Empty;
            string parentProcessMD5Hash = payload.Data.ParentProcess.ProcessMD5Hash ?? string.Empty;
            string parentProcessSHA256Hash = payload.Data.ParentProcess.ProcessSHA256Hash ?? string.Empty;

            string blockerMode = payload.Data.AutoBlockerMode ?? string.Empty;

            string outcome = payload.Data.Outcome ?? string.Empty;
            string outcomeReason = payload.Data.OutcomeReason ?? string.Empty;

            bool isTechnicianModeEnabled = payload.Data?.IsTechnicianModeEnabled ?? false;

            string processWindowsUsername = payload.Data?.ProcessWindowsUserName ?? string.Empty;

            string eventId = payload.EventId ?? string.Empty;

            // Like ProcessBlocked, rule id and command line are passed through without a default.
            var matchedRuleId = payload.Data.MatchedRuleId;
            var commandLine = payload.Data.CommandLine;
            

            // Arguments follow the same order as in ProcessBlocked, so both Logs methods receive
            // matching positions.
            Logs.EventWriteBlockerMatchedRule(
                MessageFormatter.GenerateMessage(

                    new MessageFormatter.Row("Matched rule id", matchedRuleId),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Process File Path", processFilePath),
                    new MessageFormatter.Row("Process File Name", processFileName),
                    new MessageFormatter.Row("Process File MD5 Hash", processMD5Hash),
                    new MessageFormatter.Row("Process File SHA256 Hash", processSHA256Hash),
                    new MessageFormatter.Row("Command Line", commandLine),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Parent Process File Path", parentProcessFilePath),
                    new MessageFormatter.Row("Parent Process File Name", parentProcessFileName),
                    new MessageFormatter.Row("Parent Process File MD5 Hash", parentProcessMD5Hash),
                    new MessageFormatter.Row("Parent Process File SHA256 Hash", parentProcessSHA256Hash),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Is Technician Mode Enabled", isTechnicianModeEnabled),
                    new MessageFormatter.Row("Outcome", outcome),
                    new MessageFormatter.Row("Outcome reason", outcomeReason),
                    new MessageFormatter.Row("Process Windows User name", processWindowsUsername)

                ),
                processFilePath,
                processFileName,
                processMD5Hash,
                processSHA256Hash,
                processWindowsUsername,
                parentProcessFilePath,
                parentProcessFileName,
                parentProcessMD5Hash,
                parentProcessSHA256Hash,
                isTechnicianModeEnabled,
                blockerMode,
                outcome,
                outcomeReason,
                matchedRuleId,
                commandLine,
                eventId
            );
        }


        /// <summary>
        /// Logs a newly created process. It reads the same fields as the blocked and matched-rule
        /// handlers apart from a rule id, which this payload does not use.
        /// </summary>
        public override void ProcessCreation(Object boxedPayload)
        {
           
            ProcessCreationPayload payload = (ProcessCreationPayload)boxedPayload;


            string processFilePath = payload.Data.Process.ProcessFilePath ?? string.Empty;
            string processFileName = payload.Data.Process.ProcessFileName ?? string.Empty;
            string processMD5Hash = payload.Data.Process.ProcessMD5Hash ?? string.Empty;
            string processSHA256Hash = payload.Data.Process.ProcessSHA256Hash ?? string.Empty;

            string parentProcessFilePath = payload.Data.ParentProcess.ProcessFilePath ?? string.Empty;
            string parentProcessFileName = payload.Data.ParentProcess.ProcessFileName ?? string.Empty;
            string parentProcessMD5Hash = payload.Data.ParentProcess.ProcessMD5Hash ?? string.Empty;
            string parentProcessSHA256Hash = payload.Data.ParentProcess.ProcessSHA256Hash ?? string.Empty;

            string blockerMode = payload.Data.AutoBlockerMode ?? string.Empty;

            string outcome = payload.Data.Outcome ?? string.Empty;
            string outcomeReason = payload.Data.OutcomeReason ?? string.Empty;

            bool isTechnicianModeEnabled = payload.Data?.IsTechnicianModeEnabled ?? false;

            string processWindowsUsername = payload.Data?.ProcessWindowsUserName ?? string.Empty;

            string eventId = payload.EventId ?? string.Empty;

            // Command line has no default, so a null passes through unchanged.
            var commandLine = payload.Data.CommandLine;
            

            // Unlike the two blocker handlers, this message opens with a header and ends with an
            // Event ID row.
            Logs.EventWriteProcessCreation(
                MessageFormatter.GenerateMessage(

                    new MessageFormatter.Header("Process created"),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Process File Path", processFilePath),
                    new MessageFormatter.Row("Process File Name", processFileName),
                    new MessageFormatter.Row("Process File MD5 Hash", processMD5Hash),
                    new MessageFormatter.Row("Process File SHA256 Hash", processSHA256Hash),
                    new MessageFormatter.Row("Command Line", commandLine),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Parent Process File Path", parentProcessFilePath),
                    new MessageFormatter.Row("Parent Process File Name", parentProcessFileName),
                    new MessageFormatter.Row("Parent Process File MD5 Hash", parentProcessMD5Hash),
                    new MessageFormatter.Row("Parent Process File SHA256 Hash", parentProcessSHA256Hash),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("Is Technician Mode Enabled", isTechnicianModeEnabled),
                    new MessageFormatter.Row("Outcome", outcome),
                    new MessageFormatter.Row("Outcome reason", outcomeReason),
                    new MessageFormatter.Row("Process Windows User name", processWindowsUsername),
                    new MessageFormatter.Row("Event ID", eventId)

                ),
                processFilePath,
                processFileName,
                processMD5Hash,
                processSHA256Hash,
                processWindowsUsername,
                parentProcessFilePath,
                parentProcessFileName,
                parentProcessMD5Hash,
                parentProcessSHA256Hash,
                isTechnicianModeEnabled,
                blockerMode,
                outcome,
                outcomeReason,
                commandLine,
                eventId
            );
        }

        /// <summary>
        /// Logs a successful technician authentication. The payload is the session object itself,
        /// and its Id and name are not given defaults, so nulls reach Logs as they are.
        /// </summary>
        public override void TechnicianModeAuthenticated(Object boxedPayload)
        {
            TechnicianModeSession session = (TechnicianModeSession) boxedPayload;

            string sessionId = session.Id;
            string technicianFullName = session.TechnicianFullName;

            Logs.EventWriteTechnicianModeAuthenticated(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("Technician Mode Session ID", sessionId),
                    new MessageFormatter.Row("Technician Mode Session Technician Full Name", technicianFullName)
                ),
                sessionId,
                technicianFullName
            );
        }

        /// <summary>
        /// Logs a change of elevation mode from a two-element string array holding the old and new
        /// mode.
        /// </summary>
        public override void ElevationModeChanged(Object boxedPayload)
        {
            // Index 0 is the old mode and index 1 the new one; a shorter array throws
            // IndexOutOfRangeException.
            var boxedValues = (string[])boxedPayload;
            var oldMode = boxedValues[0];
            var newMode = boxedValues[1];

            // For { "a", "b" } the message reads: Elevation mode was changed from "a" to "b" mode.
            Logs.EventWriteElevationModeChanged(
                $"Elevation mode was changed from \"{oldMode}\" to \"{newMode}\" mode.", // Message
                oldMode,
                newMode
            );
        }

        /// <summary>
        /// Logs new UAC settings, showing the mode as display text and the individual
        /// registry-style values as rows.
        /// </summary>
        public override void UACSettingsChanged(object boxedPayload)
        {
            var parameters = (UACSettingsPayload) boxedPayload;
            
            string elevateMode;
            // The result of TryGetValue is ignored: an unknown key leaves elevateMode null, which
            // shows as "" in the message text and is passed to Logs as null.
            STRING_TO_PRESENTABLE_UAC_MODE_STRING_MAP.TryGetValue(parameters.UACMode, out elevateMode);

            var enableLUA = parameters.EnableLUA;
            var consentPromptBehaviorAdmin = parameters.ConsentPromptBehaviorAdmin;
            var consentPromptBehaviorUser = parameters.ConsentPromptBehaviorUser;
            var promptOnSecureDesktop = parameters.PromptOnSecureDesktop;

            // Turned into "Yes" or "No" so the message and the Logs argument both hold readable
            // text instead of True/False.
            var needsRestart = parameters.needsRestart ? "Yes" : "No";

            // The first line states the mode, then a blank line, then one row per setting; the
            // values are then passed in the same order as the rows.
            Logs.EventWriteUACSettingsChanged(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.PlainText($"The UAC settings have been changed to \"{elevateMode}\""),
                    new MessageFormatter.Spacer(1),
                    new MessageFormatter.Row("EnableLUA", enableLUA),
                    new MessageFormatter.Row("ConsentPromptBehaviorAdmin", consentPromptBehaviorAdmin),
                    new MessageFormatter.Row("ConsentPromptBehaviorUser", consentPromptBehaviorUser),
                    new MessageFormatter.Row("PromptOnSecureDesktop", promptOnSecureDesktop),
                    new MessageFormatter.Row("System needs to restart", needsRestart)
                ),
                elevateMode,
                enableLUA,
                consentPromptBehaviorAdmin,
                consentPromptBehaviorUser,
                promptOnSecureDesktop,
                needsRestart
            );
        }

        /// <summary>
        /// Works like ElevationModeChanged: index 0 is the old blocker mode and index 1 the new
        /// one.
        /// </summary>
        public override void BlockerModeChanged(object boxedPayload)
        {
            var boxedValues = (string[]) boxedPayload;
            var oldMode = boxedValues[0];
            var newMode = boxedValues[1];

            Logs.EventWriteBlockerModeChanged(
                $"Blocker mode was changed from \"{oldMode}\" to \"{newMode}\" mode.", // Message
                oldMode,
                newMode
            );
        }

        /// <summary>
        /// Logs technician mode being switched on or off and by whom.
        /// </summary>
        public override void TechnicianModeChanged(object boxedPayload)
        {
            // The array must hold a bool at index 0 and a string at index 1; other types fail at
            // the casts.
            var boxedValues = (object[]) boxedPayload;
            var isTechnicianModeEnabled = (bool) boxedValues[0];
            var technicianFullName = (string) boxedValues[1];

            string message = $"Technician Mode set to Disabled";
            if (isTechnicianModeEnabled)
            {
                message = $"Technician Mode set to Enabled";
            }

            // For { true, "x" } the message becomes: Technician Mode set to Enabled by "x". A null
            // name gives by "".
            message = message + " by \"" + technicianFullName + "\"";

            Logs.EventWriteTechnicianModeChanged(
                message,
                isTechnicianModeEnabled,
                technicianFullName
            );
        }

        /// <summary>
        /// Logs the new value of the "Remove Admin Privileges" setting as a single sentence, with
        /// no separate arguments.
        /// </summary>
        public override void RemoveAdminPrivilegesSettingChanged(Object boxedPayload)
        {
            // The payload must be a boxed bool; a null or other type fails at the unboxing.
            bool shouldRemoveAdminPrivileges = (bool) boxedPayload;
            var message = string.Empty;
            if (shouldRemoveAdminPrivileges)
            {
                message = "The \"Remove Admin Privileges\" setting is enabled.";
            }
            else
            {
                message = "The \"Remove Admin Privileges\" setting is disabled.";
            }

            Logs.EventWriteRemoveAdminPrivilegesSettingChanged(message);
        }

        /// <summary>
        /// Logs the "UAC Loading Overlay" setting the same way: a boxed bool chooses between an
        /// enabled and a disabled sentence.
        /// </summary>
        public override void UACLoadingOverlaySettingChanged(Object boxedPayload)
        {
            bool shouldUAcLoadingOverlay = (bool) boxedPayload;
            var message = string.Empty;
            if (shouldUAcLoadingOverlay)
            {
                message = "The \"UAC Loading Overlay\" setting is enabled.";
            }
            else
            {
                message = "The \"UAC Loading Overlay\" setting is disabled.";
            }

            Logs.EventWriteUACLoadingOverlaySettingChanged(message);
        }

        /// <summary>
        /// Logs the setting held as areLocalTempRequestsDenied, shown to readers under the label
        /// "Block Local Temp Requests".
        /// </summary>
        public override void AreLocalTempRequestsDeniedSettingChanged(Object boxedPayload)
        {
            bool areLocalTempRequestsDenied = (bool) boxedPayload;
            var message = string.Empty;
            if (areLocalTempRequestsDenied)
            {
                message = "The \"Block Local Temp Requests\" setting is enabled.";
            }
            else
            {
                message = "The \"Block Local Temp Requests\" setting is disabled.";
            }

            Logs.EventWriteAreLocalTempRequestsDeniedSettingChanged(message);
        }

        /// <summary>
        /// The payload is the error text itself; a null string passes through since no default is
        /// applied.
        /// </summary>
        public override void AgentRegistrationError(object boxedPayload)
        {
            Logs.EventWriteAgentRegistrationError((string) boxedPayload);
        }

        /// <summary>
        /// Same pattern as AgentRegistrationError: the string payload is logged as it is.
        /// </summary>
        public override void AgentLoginError(object boxedPayload)
        {
            Logs.EventWriteAgentLoginError((string) boxedPayload);
        }

        /// <summary>
        /// Logs that an approval request was sent, with the event id and request id as rows and as
        /// arguments.
        /// </summary>
        public override void ApprovalRequestSent(Object boxedPayload)
        {
            var payload = (RequestLogPayload)boxedPayload;
            // Neither id is defaulted here, so nulls print as empty values and reach Logs as null.
            string eventId = payload.EventId;
            string requestId = payload.RequestId;

            Logs.EventWriteApprovalRequestSent(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("Event ID", eventId),
                    new MessageFormatter.Row("Request ID", requestId)
                ),
                eventId,
                requestId
            );
        }

        /// <summary>
        /// Logs an approved request; the outcome text records whether a rule was created or the
        /// approval applies once.
        /// </summary>
        public override void ApprovalRequestApproved(Object boxedPayload)
        {
            var payload = (RequestLogPayload)boxedPayload;
            string eventId = payload.EventId;
            string requestId = payload.RequestId;

            string outcome = "Approved";
            // RuleCreated true gives "Approved - Rule Created"; false gives "Approved - 1 Time".
            outcome = payload.RuleCreated ? outcome + " - Rule Created" : outcome + " - 1 Time";

            Logs.EventWriteApprovalRequestApproved(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("Event ID", eventId),
                    new MessageFormatter.Row("Request ID", requestId),
                    new MessageFormatter.Row("Outcome", outcome)
                ),
                eventId,
                requestId,
                outcome
            );
        }

        /// <summary>
        /// Mirrors ApprovalRequestApproved for denials.
        /// </summary>
        public override void ApprovalRequestDenied(Object boxedPayload)
        {
            var payload = (RequestLogPayload)boxedPayload;
            string eventId = payload.EventId;
            string requestId = payload.RequestId;

            string outcome = "Denied";
            // RuleCreated true gives "Denied - Rule Created"; false gives "Denied - 1 Time".
            outcome = payload.RuleCreated ? outcome + " - Rule Created" : outcome + " - 1 Time";

            Logs.EventWriteApprovalRequestDenied(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("Event ID", eventId),
                    new MessageFormatter.Row("Request ID", requestId),
                    new MessageFormatter.Row("Outcome", outcome)
                ),
                eventId,
                requestId,
                outcome
            );
        }

        /// <summary>
        /// Logs a delayed request with the same two rows as ApprovalRequestSent and no outcome.
        /// </summary>
        public override void ApprovalRequestDelayed(Object boxedPayload)
        {
            var payload = (RequestLogPayload)boxedPayload;
            string eventId = payload.EventId;
            string requestId = payload.RequestId;

            Logs.EventWriteApprovalRequestDelayed(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("Event ID", eventId),
                    new MessageFormatter.Row("Request ID", requestId)
                ),
                eventId,
                requestId
            );
        }

        /// <summary>
        /// Logs removal of a temporary user account, identified by SID, domain and user name.
        /// </summary>
        public override void TemporaryUserDeleted(object boxedPayload)
        {
            TemporaryUserDeletedPayload payload = (TemporaryUserDeletedPayload) boxedPayload;
            // Each value defaults to empty, so rows always print and Logs never receives null
            // here.
            string userSID = payload.Sid ?? string.Empty;
            string userDomain = payload.Domain ?? string.Empty;
            string userName = payload.Username ?? string.Empty;

            Logs.EventWriteTemporaryUserDeleted(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("User SID", userSID),
                    new MessageFormatter.Row("User Domain", userDomain),
                    new MessageFormatter.Row("User Name", userName)
                ),
                userSID,
                userDomain,
                userName
            );
        }

        /// <summary>
        /// Same fields and defaults as TemporaryUserDeleted, sent through the error variant of the
        /// Logs method.
        /// </summary>
        public override void TemporaryUserDeletedError(object boxedPayload)
        {
            TemporaryUserDeletedPayload payload = (TemporaryUserDeletedPayload) boxedPayload;
            string userSID = payload.Sid ?? string.Empty;
            string userDomain = payload.Domain ?? string.Empty;
            string userName = payload.Username ?? string.Empty;

            Logs.EventWriteTemporaryUserDeletedError(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.Row("User SID", userSID),
                    new MessageFormatter.Row("User Domain", userDomain),
                    new MessageFormatter.Row("User Name", userName)
                ),
                userSID,
                userDomain,
                userName
            );
        }

        /// <summary>
        /// Passes the string payload straight to Logs as the message.
        /// </summary>
        public override void CredentialProviderLoadError(object boxedPayload)
        {
            Logs.EventWriteCredentialProviderLoadError((string) boxedPayload);
        }

        /// <summary>
        /// Logs a credential submission for the Windows SID given as the payload.
        /// </summary>
        public override void CredentialProviderCredentialSubmitted(object boxedPayload)
        {
            // A null payload becomes empty, so the message ends with an empty pair of brackets.
            string userWindowsSid = (string) boxedPayload ?? string.Empty;

            Logs.EventWriteCredentialProviderCredentialSubmitted(
                $"The ValnoRio Credential Provider has successfully submitted a credential for the user: [{userWindowsSid}]", // Message
                userWindowsSid
            );
        }

        /// <summary>
        /// Logs a credential submission failure, with the error text as the whole message body.
        /// </summary>
        public override void CredentialProviderCredentialSubmissionError(Object boxedPayload)
        {
            // A null error becomes empty, so the PlainText line is just a newline.
            string error = (string) boxedPayload ?? string.Empty;

            Logs.EventWriteCredentialProviderCredentialSubmissionError(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.PlainText(error)
                ),
                error
            );
        }

        /// <summary>
        /// Logs a failure while reporting a submission result, from a two-element string array.
        /// </summary>
        public override void CredentialProviderCredentialSubmissionReportResultError(Object boxedPayload)
        {
            // Index 0 is the error text and index 1 the submission status; each becomes its own
            // line in the message.
            var boxedValues = (string[]) boxedPayload;
            var error = boxedValues[0];
            var credSubmitStatus = boxedValues[1];

            Logs.EventWriteCredentialProviderCredentialSubmissionReportResultError(
                MessageFormatter.GenerateMessage(
                    new MessageFormatter.PlainText(error),
                    new MessageFormatter.PlainText(credSubmitStatus)
                ),
                error,
                credSubmitStatus
            );
        }

        /// <summary>
        /// Builds the multi-line messages. Callers pass a sequence of Header, Spacer, Row and
        /// PlainText objects, and GenerateMessage appends one fragment per object in the order
        /// given.
        /// </summary>
        private static class MessageFormatter
        {
            /// <summary>
            /// Header, Row and PlainText each add their text plus a newline, and a Spacer adds only
            /// newlines, so Spacer(1) after a row leaves one blank line. Each element must be
            /// non-null because GetType is called on it.
            /// </summary>
            public static string GenerateMessage(params Object[] parameters)
            {
                string message = "";
                for (int i = 0; i < parameters.Length; i++)
                {
                    // The check compares exact types, so a subclass of one of the parts, or any
                    // other object, is skipped without output.
                    if (parameters[i].GetType() == typeof(MessageFormatter.Header))
                    {
                        Header header = (Header)parameters[i];
                        // Header("User") adds "User\n".
                        message += $"{header.title}\n";
                    }
                    else if (parameters[i].GetType() == typeof(Spacer))
                    {
                        Spacer s = (Spacer)parameters[i];
                        // The call goes through the Spacer-typed variable, so the Spacer's own
                        // ToString is used and yields verticalHeight newlines.
                        message += $"{s.ToString()}";
                    }
                    else if (parameters[i].GetType() == typeof(Row))
                    {
                        Row r = (Row)parameters[i];
                        // The value is formatted with its own ToString: Row("File Size", -1L)
                        // gives "File Size: -1\n", a bool gives "True" or "False", and a null
                        // value gives "File Size: \n".
                        message += $"{r.label}: {r.value}\n";
                    }
                    else if (parameters[i].GetType() == typeof(PlainText))
                    {
                        PlainText plainText = (PlainText)parameters[i];
                        // The text is written unchanged, plus a newline.
                        message += $"{plainText.text}\n";
                    }
                }

                // For Header("User"), Row("Name", "n"), Spacer(1), Row("Domain", "d") the result
                // is "User\nName: n\n\nDomain: d\n", which ends with a newline.
                return message;
            }

            /// <summary>
            /// Section title, written on its own line.
            /// </summary>
            public class Header
            {
                public string title;

                public Header(string title)
                {
                    this.title = title;
                }
            }

            /// <summary>
            /// Vertical gap made of blank lines; verticalHeight is the number of newlines it adds.
            /// </summary>
            public class Spacer
            {
                public int verticalHeight;

                public Spacer(int height)
                {
                    verticalHeight = height;
                }


                /// <summary>
                /// Declared without override, so this version is reached only through a
                /// Spacer-typed reference, as GenerateMessage does after its cast; formatting a
                /// Spacer held as object would use the inherited ToString instead.
                /// </summary>
                public string ToString()
                {
                    string spacerString = "";
                    // A height of zero or less skips the loop and returns an empty string, so that
                    // Spacer adds nothing.
                    for (int i = 0; i < verticalHeight; i++)
                    {
                        spacerString += "\n";
                    }

                    return spacerString;
                }

            }

            /// <summary>
            /// One "label: value" line of the message.
            /// </summary>
            public class Row
            {
                public string label;

                /// <summary>
                /// Held as object so numbers, bools and strings can share one row type; formatting
                /// waits until GenerateMessage runs.
                /// </summary>
                public object value;

                public Row(string label, object value)
                {
                    this.label = label;
                    this.value = value;
                }
            }

            /// <summary>
            /// Free text written on its own line with no label.
            /// </summary>
            public class PlainText
            {
                public string text;

                public PlainText(string text)
                {
                    this.text = text;
                }
            }

        }
    }
}
