/*
 * Processes pending login requests for one domain controller. Each request's timestamp, username,
 * selections, device key and signatures are checked. A domain user is then created with a
 * generated password, placed in the chosen organizational unit and domain groups, and the
 * credentials are sent back encrypted for the agent. Every side effect goes through delegates the
 * caller passes in, so the static class holds no state of its own. Requests are handled one after
 * another: a failed step reports through NotifyError and moves to the next request.
 */
namespace AEDomainControllerAgent.Lib;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Newtonsoft.Json;

/// <summary>
/// Has no fields; both methods act only through their parameters, so all directory, crypto, logging
/// and notification behaviour comes from the caller's delegates.
/// </summary>
public static class DomainController
{
    /// <summary>
    /// Returns the ciphertext from Encrypt, or null when either input is null or empty or when
    /// anything in the try block throws. Callers therefore test for null instead of catching
    /// exceptions.
    /// </summary>
    public static string EncryptPayload(
        Func<string, string, string> Encrypt,
        Action<string> WriteLineLog,
        Action<string> WriteTitleLineLog,
        string serializedPayload,
        string agentPublicKey
        )
    {
        WriteTitleLineLog("EncryptPayload");
        // Both inputs are checked before Encrypt runs, so the delegate is only ever called with
        // two non-empty strings.
        if (string.IsNullOrEmpty(serializedPayload))
        {
            WriteLineLog("Error: serializedPayload can not be null or empty");
            return null;
        }
        if (string.IsNullOrEmpty(agentPublicKey))
        {
            WriteLineLog("Error: agentPublicKey can not be null or empty");
            return null;
        }
        try
        {
            WriteLineLog("Encrypting payload");
            return Encrypt(
                serializedPayload,
                agentPublicKey
            );
        }
        catch (Exception error)
        {
            WriteLineLog($"Error: {error.Message}");
            // InnerException is often null; the null-conditional turns that into an empty value in
            // the log line instead of throwing inside the catch block.
            WriteLineLog($"Error InnerException: {error.InnerException?.Message}");
            return null;
        }
    }


    /// <summary>
    /// Returns false only when the domain controller guid is null or empty; otherwise it returns
    /// true after the loop, however many requests failed. Exceptions thrown by delegates outside
    /// the try blocks below are not caught here and end the whole run.
    /// </summary>
    public static async Task<bool> HandleAuthenticatedProcessingRequests(
        Func<string, string, List<string>, bool> AddUserToDomainGroups,
        Func<string, string, bool> AssignUserToOrganizationalUnit,
        Func<string, string, string, bool> ChangePassword,
        Func<string, string, bool> CreateUser,
        Func<string, string, string> EncryptPayload,
        Action EnterGrantAndSweepLock,
        Action ExitGrantAndSweepLock,
        Func<int, string> GeneratePassword,
        Func<string, List<OperatingSystemLogInRequest>> GetAllAuthenticatedProcessingRequests,
        Func<string, string> GetCertificateAuthorityPublicKey,
        Func<bool> IsCertificateAuthorityRequired,
        Func<string> GetDomainControllerGuid,
        Func<Action<string>, string, string, Task> NotifyError,
        Func<string, string, Task> NotifyRequestProcessed,
        Func<string, bool> RemoveUserFromDomainGroups,
        Func<string, bool> QueueForRemoval,
        Action<string> ScheduleGrantRemoval,
        Func<string, string, string, bool> VerifySignatureDer,
        Func<string, string, string, bool> VerifySignatureP1363,
        Action<string> WriteLineLog,
        Action<string> WriteTitleLineLog
    )
    {
        // Get the issues that are pending processing
        WriteTitleLineLog("HandleAuthenticatedProcessingRequests");
        var domainControllerGuid = GetDomainControllerGuid();
        WriteLineLog($"domainControllerGuid: {domainControllerGuid}");
        if (string.IsNullOrEmpty(domainControllerGuid))
        {
            // No request is involved yet, so null is passed as the request id.
            await NotifyError(WriteLineLog, $"Unable to determine the local domain controller guid", null);
            return false;
        }
        
        WriteLineLog($"Fetching authenticated processing requests");
        var requests = GetAllAuthenticatedProcessingRequests(domainControllerGuid);
        WriteLineLog($"requests.Count: {requests.Count}");
        foreach (var request in requests)
        {
            WriteTitleLineLog($"Processing request: {request.Id}");
            WriteLineLog($"Payload: {request.Data?.Payload}");
            
            // Check if request does has issuedAt
            var issuedAt = request.Data?.IssuedAt ?? -1;
            // A missing Data or IssuedAt becomes -1 through the null-coalescing fallback and is
            // rejected here together with any negative timestamp.
            if (issuedAt < 0)
            {
                await NotifyError(WriteLineLog, $"Request does not have issuedAt info", request.Id);
                continue;
            }

            // Check that request has not expired (set it to 10 minutes)
            var issuedAtDateTime = DateTimeOffset.FromUnixTimeMilliseconds(issuedAt);
            var timeNow = DateTimeOffset.UtcNow;
            TimeSpan requestValidityWindow = TimeSpan.FromMinutes(10);
            // The window is symmetric around the current UTC time. With now at 12:00:00, an
            // issuedAt of 11:49:59 is rejected, while 12:09:00, although in the future, is
            // accepted.
            if (issuedAtDateTime < timeNow - requestValidityWindow || issuedAtDateTime > timeNow + requestValidityWindow)
            {
                await NotifyError(WriteLineLog, $"Request expired", request.Id);
                continue;
            }

            // Check username
            string username = request.Data?.Username;
            if (string.IsNullOrEmpty(username))
            {
                await NotifyError(WriteLineLog, $"Username undefined", request.Id);
                continue;
            }
            // Only length is checked here; a 21-character name is rejected before any directory
            // call is made.
            if (username.Length > 20)
            {
                await NotifyError(WriteLineLog, $"Username can not exceed 20 characters: [{username}]", request.Id);
                continue;
            }
            
            // Check that at least one domain group or an organizational unit is selected
            var selectedDomainGroups = request.Data?.SelectedDomainGroups;
            var selectedOrganizationalUnit = request.Data?.SelectedOrganizationalUnit;
            // Either a non-empty group list or a non-empty organizational unit is enough, so later
            // steps may receive an empty unit or a null group list.
            if ((selectedDomainGroups == null || selectedDomainGroups.Count == 0) && string.IsNullOrEmpty(selectedOrganizationalUnit))
            {
                await NotifyError(WriteLineLog, $"At least one Domain Group or an Organizational Unit must be selected", request.Id);
                continue;
            }
            
            // Check mobileDevicePublicKey
            var mobileDevicePublicKey = request.Data?.MobileDevicePublicKey;
            if (string.IsNullOrEmpty(mobileDevicePublicKey))
            {
                await NotifyError(WriteLineLog, $"mobileDevicePublicKey can not be null or empty", request.Id);
                continue;
            }

            // Verify signature of mobileDevicePublicKey using certificateAuthorityPublicKey if required
            if (IsCertificateAuthorityRequired()) 
            {
                WriteLineLog($"Certificate authority verification required");
                
                // Trust chain: the fingerprint selects a certificate authority key, that key must
                // verify the signature over the device public key, and only then is the device key
                // used on the payload. When no authority is required, the device key from the
                // request is used without this check.
                var certificateAuthorityFingerprint = request.Data?.CertificateAuthorityFingerprint;
                if (string.IsNullOrEmpty(certificateAuthorityFingerprint))
                {
                    await NotifyError(WriteLineLog, $"certificateAuthorityFingerprint can not be null or empty", request.Id);
                    continue;
                }
                WriteLineLog($"certificateAuthorityFingerprint: {certificateAuthorityFingerprint}");

                string certificateAuthorityPublicKey = null;
                try
                {
                    // Get certificateAuthorityPublicKey
                    certificateAuthorityPublicKey = GetCertificateAuthorityPublicKey(certificateAuthorityFingerprint);
                    // A null key and a thrown exception lead to the same outcome: an error
                    // notification, then the next request.
                    if (certificateAuthorityPublicKey == null)
                    {
                        await NotifyError(WriteLineLog, $"certificateAuthorityPublicKey null", request.Id);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    await NotifyError(WriteLineLog, $"GetCertificateAuthorityPublicKey Error: {exception.Message}", request.Id);
                    continue;
                }

                WriteLineLog($"VerifySignatureP1363 MobileDevicePublicKey signature");
                WriteLineLog($"mobileDevicePublicKey: {mobileDevicePublicKey}");
                WriteLineLog($"mobileDevicePublicKeySignature: {request.Data?.MobileDevicePublicKeySignature}");
                WriteLineLog($"certificateAuthorityPublicKey: {certificateAuthorityPublicKey}");
                // The device key signature is checked in IEEE P1363 form, while the payload
                // signature below is checked in DER form, so the two signatures use different
                // encodings.
                var signatureVerificationForMobileDevicePublicKeyIsSuccessful = VerifySignatureP1363(
                    mobileDevicePublicKey,
                    request.Data?.MobileDevicePublicKeySignature,
                    certificateAuthorityPublicKey
                );
                if (!signatureVerificationForMobileDevicePublicKeyIsSuccessful)
                {
                    await NotifyError(WriteLineLog, $"mobileDevicePublicKey not verified", request.Id);
                    continue;
                }
                WriteLineLog($"mobileDevicePublicKey verified");
            }
            else
            {
                WriteLineLog($"Certificate authority verification not required; skipping");
            }

            // Verify the signature of the payload using mobileDevicePublicKey
            WriteLineLog($"VerifySignatureDer Payload signature");
            WriteLineLog($"payload: {request.Data?.Payload}");
            WriteLineLog($"payloadSignature: {request.Data?.PayloadSignature}");
            WriteLineLog($"mobileDevicePublicKey: {mobileDevicePublicKey}");
            // Payload and signature are passed even when null; the verifier's result alone decides
            // whether processing continues.
            var signatureVerificationForPayloadIsSuccessful = VerifySignatureDer(
                request.Data?.Payload,
                request.Data?.PayloadSignature,
                mobileDevicePublicKey
            );
            if (!signatureVerificationForPayloadIsSuccessful)
            {
                await NotifyError(WriteLineLog, $"Payload not verified", request.Id);
                continue;
            }
            WriteLineLog($"Payload verified");

            // This first 127-character password is used only to create the account; it is replaced
            // before ChangePassword and never leaves this method.
            string password = GeneratePassword(127);

            // Create user
            var userCreationIsSuccessful = CreateUser(
                username,
                password
            );
            if (!userCreationIsSuccessful)
            {
                await NotifyError(WriteLineLog, $"CreateUser error", request.Id);
                continue;
            }

            // Assign organizational unit (if required)
            var organizationalUnitAssignmentIsSuccessful = AssignUserToOrganizationalUnit(
                username,
                selectedOrganizationalUnit
            );
            // Called even when no organizational unit was selected; the delegate's return value
            // alone decides whether processing continues.
            if (!organizationalUnitAssignmentIsSuccessful)
            {
                await NotifyError(WriteLineLog, $"AssignUserToOrganizationalUnit error", request.Id);
                continue;
            }

            // Generate new password
            password = GeneratePassword(127);

            // Set the user's password
            var passwordChangeIsSuccessful = ChangePassword(
                username,
                password,
                selectedOrganizationalUnit
            );
            // The second generated password is the one set here and later sent to the agent, so
            // the returned credentials match the account.
            if (!passwordChangeIsSuccessful)
            {
                await NotifyError(WriteLineLog, $"ChangePassword error", request.Id);
                continue;
            }

            // Remove the user from any domain groups
            var domainGroupRemovalIsSuccessful = RemoveUserFromDomainGroups(username);
            // Runs before the grant step below, so the requested groups are added only after this
            // removal has succeeded.
            if (!domainGroupRemovalIsSuccessful)
            {
                await NotifyError(WriteLineLog, $"RemoveUserFromDomainGroups error", request.Id);
                continue;
            }
            
            // Queue the user for removal, schedule the grant removal and add the domain groups under the lock
            string grantFailure = null;
            // Queueing, scheduling and adding groups all happen while the lock is held, and the
            // finally block releases it even if a delegate throws. If QueueForRemoval fails, no
            // removal is scheduled and no group is added. If AddUserToDomainGroups fails, the
            // removal is already queued and scheduled.
            EnterGrantAndSweepLock();
            try
            {
                if (!QueueForRemoval(username))
                {
                    grantFailure = $"QueueForRemoval error";
                }
                else
                {
                    ScheduleGrantRemoval(username);

                    if (!AddUserToDomainGroups(username, selectedOrganizationalUnit, selectedDomainGroups))
                    {
                        grantFailure = $"AddUserToDomainGroups error";
                    }
                }
            }
            finally
            {
                ExitGrantAndSweepLock();
            }
            // The error is reported only after the lock is released, so the lock is never held
            // across the awaited notification.
            if (grantFailure != null)
            {
                await NotifyError(WriteLineLog, grantFailure, request.Id);
                continue;
            }

            // Create a OperatingSystemLogInRequestDataEncryptedPayload:
            var encryptedPayload = new OperatingSystemLogInRequestDataEncryptedPayload()
            {
                LoginCredentials = new OperatingSystemLogInRequestDataEncryptedPayloadLoginCredentials()
                {
                    Username = username,
                    Password = password
                },
                SelectedLocalGroups = request.Data?.SelectedLocalGroups
            };

            // Convert payload to json, and encrypt with the agent's public key
            WriteLineLog($"Encrypting OperatingSystemLogInRequestDataEncryptedPayload");
            // The agent public key comes straight from the request without an earlier check; the
            // delegate is expected to return null or empty on failure, which is handled next.
            var encryptedPayloadForAgent = EncryptPayload(
                StringHelper.ObjectToBase64(encryptedPayload),
                request.Data?.AgentPublicKey
            );
            if (string.IsNullOrEmpty(encryptedPayloadForAgent))
            {
                await NotifyError(WriteLineLog, $"EncryptPayload error", request.Id);
                continue;
            }

            // Serializes to a JSON object with one property, for example
            // {"encryptedPayload":"<ciphertext>"}.
            dynamic processedPayload = new { encryptedPayload = encryptedPayloadForAgent };
            
            // Notify domain controller that the request has been processed
            try
            {
                WriteLineLog($"Notifying request processed");
                // If this call throws, the user already exists with the granted groups; only an
                // error notification follows.
                await NotifyRequestProcessed(request.Id, JsonConvert.SerializeObject(processedPayload));
                WriteLineLog($"Request marked processed");
                WriteTitleLineLog($"Completed Request: {request.Id}");
            }
            catch (Exception exception)
            {
                await NotifyError(WriteLineLog, $"NotifyRequestProcessed Error: {exception.Message}", request.Id);
                continue;
            }
        }
        return true;
    }
}
