/*
 * Prepares a Windows account for a just-in-time logon in two calls that share state. Start reads
 * the configuration, rejects a disabled feature, and creates an RSA/AES key pair when domain
 * log-in is on, returning the public key to the client. Prepare uses the stored configuration and
 * private key. It either resolves a domain account from the decrypted credentials or creates or
 * reuses a local account with a generated password, saves the prior logon-policy registry values
 * and overwrites them, and grants the chosen groups. Dispose clears the shared state, so after it
 * Prepare refuses to run until Start is called again.
 */
using TalroNia.Lib;
using QuaroMex.Adapters.AsymmetricEncryption;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNia.Adapters
{
    /// <summary>
    /// Host work such as reading requests, settings, sessions, SID lookup and granting groups is
    /// injected as delegates; only registry policy writes, encryption and WinNT account creation
    /// happen directly here.
    /// </summary>
    public sealed class JitLogonPreparation : TalroNia.Lib.IJitLogonPreparation, IDisposable
    {
        private readonly Func<OperatingSystemLogInRequestsConfiguration> getConfiguration;
        private readonly Func<string, OperatingSystemLogInRequest> getRequest;
        private readonly Func<string, object> getSetting;
        private readonly Action<string, object> setSetting;
        private readonly Func<string, bool> userSessionExists;
        private readonly Action cleanupProfiles;
        /// <summary>
        /// Given a SID lookup and a delay action, it returns the resolved SID or null; Prepare
        /// passes a delay that honours cancellation.
        /// </summary>
        private readonly Func<Func<SecurityIdentifier>, Action<TimeSpan>, SecurityIdentifier> resolveSid;
        private readonly Action<string, IEnumerable<string>> grant;
        private readonly Func<string, string> findLocalSid;
        private readonly Action<string> log;
        private readonly QuaroMex.Adapters.AsymmetricEncryption.IPort encryption = new AesRsa();
        /// <summary>
        /// Set by Start and required by Prepare; it is null both before Start and after Dispose.
        /// </summary>
        private OperatingSystemLogInRequestsConfiguration configuration;
        /// <summary>
        /// Only filled when domain log-in is enabled at Start; Prepare needs it only to decrypt a
        /// request payload.
        /// </summary>
        private string privateKey;

        public JitLogonPreparation(Func<OperatingSystemLogInRequestsConfiguration> getConfiguration, Func<string, OperatingSystemLogInRequest> getRequest, Func<string, object> getSetting, Action<string, object> setSetting, Func<string, bool> userSessionExists, Action cleanupProfiles, Func<Func<SecurityIdentifier>, Action<TimeSpan>, SecurityIdentifier> resolveSid, Action<string, IEnumerable<string>> grant, Func<string, string> findLocalSid, Action<string> log)
        {
            this.getConfiguration = getConfiguration;
            this.getRequest = getRequest;
            this.getSetting = getSetting;
            this.setSetting = setSetting;
            this.userSessionExists = userSessionExists;
            this.cleanupProfiles = cleanupProfiles;
            this.resolveSid = resolveSid;
            this.grant = grant;
            this.findLocalSid = findLocalSid;
            this.log = log;
        }

        public JitLogonStart Start(Guid attemptId)
        {
            configuration = getConfiguration();
            if (!(configuration?.IsEnabled ?? false))
            {
                throw new JitLogonPreparationException("JIT logon is disabled.");
            }
            // Stays empty when domain log-in is off, so no key pair is created and the client gets
            // an empty public key.
            var publicKey = "";
            if (configuration.IsDomainLogInEnabled)
            {
                (publicKey, privateKey) = encryption.CreateKeyPair();
            }
            return new JitLogonStart
            {
                AttemptId = attemptId,
                IsDomainLogInEnabled = configuration.IsDomainLogInEnabled,
                PublicKey = publicKey
            };
        }

        /// <summary>
        /// Turns the approved request into a signed-in-ready account: the request is fetched (none
        /// exists offline, where the configured log-in account is made an administrator), its
        /// encrypted payload decrypted when domain log-in is on, the local account created or
        /// reused with a fresh password, the logon policies recorded and set, and the groups plus
        /// Users granted.
        /// </summary>
        public JitLogonCredential Prepare(JitLogonAuthentication authentication, CancellationToken cancellation)
        {
            // Start must have run first, because the configuration and any private key come from
            // it.
            if (configuration == null)
            {
                throw new InvalidOperationException("JIT preparation has not started.");
            }
            var domain = Environment.MachineName;
            var username = configuration.LogInUsername;
            string password = null;
            // Offline, no request is fetched, so the configured account is granted Administrators;
            // online, this list is replaced by the request's groups.
            var groupSids = new List<string> { TalroNia.Entities.BuiltinGroupSids.Administrators };
            if (!authentication.Offline)
            {
                var request = getRequest(authentication.RequestId);
                if (request?.Data == null || request.Expired)
                {
                    throw new JitLogonPreparationException("The log-in request is no longer available.");
                }
                // The request's username takes priority, and the configured name is only the
                // fallback.
                username = request.Data.Username ?? username;
                var groupNames = request.Data.SelectedLocalGroups;
                // The payload is used only when the feature is on and the request carries one;
                // otherwise the plain request data stands.
                if (configuration.IsDomainLogInEnabled && !string.IsNullOrEmpty(request.Data.EncryptedPayload))
                {
                    var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<OperatingSystemLogInRequestDataEncryptedPayload>(
                        encryption.Decrypt(request.Data.EncryptedPayload, privateKey));
                    domain = request.Data.DomainName;
                    username = payload.LoginCredentials.Username;
                    password = payload.LoginCredentials.Password;
                    groupNames = payload.SelectedLocalGroups;
                }
                // Group names that findLocalSid cannot resolve are dropped, and a null name list
                // gives no groups beyond the Users group added later.
                groupSids = groupNames == null ? new List<string>() : groupNames.Select(name => findLocalSid(name)).Where(sid => sid != null).ToList();
            }
            cancellation.ThrowIfCancellationRequested();
            string userSid;
            // A password here can only have come from a decrypted payload, so this path looks up
            // an existing domain account instead of creating one.
            if (password != null)
            {
                // A domain account is not created here; its SID may take a moment to resolve.
                var account = new NTAccount(domain, username);
                userSid = resolveSid(() => (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier)),
                    delay => Task.Delay(delay, cancellation).Wait())?.Value;
            }
            else
            {
                // The local path always gets a new 127-character generated password, even when the
                // account already exists.
                password = new QuaroMex.Adapters.PasswordGenerator.RNGCrypto().Generate(127);
                CreateUser(domain, username, password, configuration.DeleteUserOnLogOff, cancellation);
                // A reused account gets the fresh password too; the agent changes it again at logon.
                new QuaroMex.Adapters.UserManagement.DirectoryEntryUserManagement().ChangePassword(username, password);
                // A null SID from either path leads to the exception below instead of a
                // credential.
                userSid = findLocalSid(username);
            }
            if (userSid == null)
            {
                throw new JitLogonPreparationException("The log-in account could not be resolved.");
            }
            // SetLogonPolicy saves each value's previous setting before overwriting it, so the
            // original can be restored later.
            SetLogonPolicy(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableFirstLogonAnimation", 0);
            SetLogonPolicy(@"SOFTWARE\Policies\Microsoft\Windows\OOBE", "DisablePrivacyExperience", 1);
            // Users is appended in place to groupSids, so the list passed to grant always ends
            // with Users.
            grant(userSid, WithUsers(groupSids));
            return new JitLogonCredential
            {
                AttemptId = authentication.AttemptId,
                Username = domain + "\\" + username,
                Password = password,
                UserSid = userSid
            };
        }

        /// <summary>
        /// Changes and returns the same list; no duplicate check is made, so a request that already
        /// names Users passes it twice.
        /// </summary>
        private static List<string> WithUsers(List<string> groupSids)
        {
            groupSids.Add(TalroNia.Entities.BuiltinGroupSids.Users);
            return groupSids;
        }

        private void SetLogonPolicy(string path, string name, int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path, true))
            {
                // The previous value is saved under the value name alone, as a string, with "-1"
                // when the value did not exist; for example, an absent EnableFirstLogonAnimation
                // is saved as "-1" and then set to DWORD 0.
                setSetting(name, key.GetValue(name)?.ToString() ?? "-1");
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        private void CreateUser(string domain, string username, string password, bool temporary, CancellationToken cancellation)
        {
            // Accounts created here must have names of 1 to 20 characters; longer or empty names
            // are rejected before any directory call.
            if (string.IsNullOrEmpty(username) || username.Length > 20)
            {
                throw new JitLogonPreparationException("JIT username must contain 1 to 20 characters.");
            }
            using (var root = new System.DirectoryServices.DirectoryEntry("WinNT://" + domain + ",computer"))
            {
                System.DirectoryServices.DirectoryEntry existing = null;
                // Children.Find throws COMException when the account does not exist, so an empty
                // catch is how "not found" is detected here.
                try
                {
                    existing = root.Children.Find(username);
                }
                catch (COMException)
                {
                }
                if (existing != null)
                {
                    existing.Dispose();
                    string sid = AccountAuthority.FindInContainer(username, log)?.Sid;
                    // A temporary account left over without a live session is queued for deletion
                    // again, profile cleanup starts in the background, and the attempt fails so
                    // the caller retries later.
                    if (temporary && !userSessionExists(sid))
                    {
                        RegisterTemporaryUser(sid);
                        // Cleanup runs on a thread-pool task so the exception below is thrown at
                        // once; its own failures are only logged by type name.
                        Task.Run(delegate
                        {
                            try
                            {
                                cleanupProfiles();
                            }
                            catch (Exception ex)
                            {
                                log("JIT profile cleanup failed (" + ex.GetType().Name + ").");
                            }
                        });
                        throw new JitLogonPreparationException("Temporary user has not yet been removed. Please try again later.");
                    }
                    // An existing account that is in use, or that is not temporary, is reused as
                    // it is; its password is changed afterwards in Prepare.
                    return;
                }
                // Cancellation is checked at this point, the last moment before the account is
                // actually created.
                cancellation.ThrowIfCancellationRequested();
                using (var user = root.Children.Add(username, "user"))
                {
                    user.Invoke("SetPassword", new object[] { password });
                    user.CommitChanges();
                }
                // A newly created temporary account is recorded for deletion right away; if its
                // SID cannot be found, the method throws even though the account now exists.
                if (temporary)
                {
                    RegisterTemporaryUser(AccountAuthority.FindInContainer(username, log)?.Sid);
                }
            }
        }

        private void RegisterTemporaryUser(string sid)
        {
            if (sid == null)
            {
                throw new JitLogonPreparationException("Cannot register the temporary account for removal.");
            }
            // The pending set is kept under the "ProfilesToDelete" setting; because it is a
            // HashSet, registering a SID already in it changes nothing.
            var pending = (HashSet<string>)getSetting("ProfilesToDelete") ?? new HashSet<string>();
            pending.Add(sid);
            setSetting("ProfilesToDelete", pending);
        }

        public void Dispose()
        {
            // Clears the decryption key and configuration so a later Prepare throws
            // InvalidOperationException until Start runs again.
            privateKey = null;
            configuration = null;
        }
    }
}
