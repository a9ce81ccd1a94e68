/*
 * Defines the base set of event hooks a logging adapter can receive, one virtual method per event,
 * such as a UAC prompt, a blocked or created process, a setting change, an approval-request
 * outcome or a credential-provider error. Every method takes an untyped dynamic payload and throws
 * a plain Exception unless a subclass overrides it, so a concrete adapter overrides only the
 * events it handles and any other call fails at run time.
 */
using System;

namespace QuaroMex.Adapters.Logging
{
    public abstract class IPort
    {
        /// <summary>
        /// The payload is dynamic, so member access on it is bound at run time; a payload that
        /// lacks a member an override reads fails only when that override runs, not at compile
        /// time.
        /// </summary>
        public virtual void UACTripped(dynamic payload)
        {
            // This is System.Exception, not NotImplementedException, so a catch clause that
            // filters on NotImplementedException will not match it.
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void ProcessBlocked(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void ProcessCreation(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void MatchedRule(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void TechnicianModeAuthenticated(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        /// <summary>
        /// The hooks from here down to AreLocalTempRequestsDeniedSettingChanged report changes to
        /// configuration or modes rather than activity, and each still throws until it is
        /// overridden.
        /// </summary>
        public virtual void ElevationModeChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void UACSettingsChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void BlockerModeChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void TechnicianModeChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void RemoveAdminPrivilegesSettingChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void UACLoadingOverlaySettingChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void AreLocalTempRequestsDeniedSettingChanged(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void AgentRegistrationError(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void AgentLoginError(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        /// <summary>
        /// The four ApprovalRequest hooks cover one request's path: sent, then approved, denied or
        /// delayed. Nothing in this class enforces that order.
        /// </summary>
        public virtual void ApprovalRequestSent(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void ApprovalRequestApproved(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void ApprovalRequestDenied(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void ApprovalRequestDelayed(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void WriteUACLog(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void TemporaryUserDeleted(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        public virtual void  TemporaryUserDeletedError(dynamic payload)
        {
            throw new Exception($"This method has not been implemented.");
        }

        /// <summary>
        /// The last four hooks concern the credential provider: a load failure, a submitted
        /// credential, a submission failure and a failure to report a submission result.
        /// </summary>
        public virtual void CredentialProviderLoadError(dynamic payload)
        {
            throw new Exception("This method has not been implemented.");
        }

        public virtual void CredentialProviderCredentialSubmitted(dynamic payload)
        {
            throw new Exception("This method has not been implemented.");
        }

        public virtual void CredentialProviderCredentialSubmissionError(dynamic payload)
        {
            throw new Exception("This method has not been implemented.");
        }

        public virtual void CredentialProviderCredentialSubmissionReportResultError(dynamic payload)
        {
            throw new Exception("This method has not been implemented.");
        }
    }
}
