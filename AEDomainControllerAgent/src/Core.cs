/*
 * Core is a process-wide singleton whose public fields hold small classes, and each class builds
 * its adapters (LDAP, REST gateway, certificate store, encryption, diagnostic logging) in its
 * constructor and exposes them as delegate fields. The lambdas call Core.GetCore() when they run,
 * not when they are built, so they read the other fields of the finished singleton.
 * HandleAuthenticatedProcessingRequests passes most of these delegates to Lib.DomainController,
 * which does the provisioning. Grant removals, removal-queue sweeps and provisioning share one
 * semaphore. A per-user generation counter lets an old removal recognise that a newer grant
 * replaced it.
 */
using AEDomainControllerAgent.Adapters.AsymmetricEncryption;
using AEDomainControllerAgent.Adapters.CertificateAuthorityStore;
using AEDomainControllerAgent.Adapters.DomainController;
using AEDomainControllerAgent.Lib;
using AEDomainControllerAgent.Properties;
using QuaroMex.Adapters.AsymmetricEncryption;
using QuaroMex.Adapters.DomainControllerInfo;
using QuaroMex.Adapters.GatewayProtocol;
using QuaroMex.Adapters.OperatingSystemLogInRequestsGateway;
using QuaroMex.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AEDomainControllerAgent
{
    public class Core
    {
        /// <summary>
        /// The static initializer builds this, and the field initializers below build every
        /// subsystem. Until that finishes, _core is still null, so no callback may call GetCore
        /// during construction. The lambdas in this file resolve it only when they are invoked.
        /// </summary>
        private static readonly Core _core = new Core();

        public ApiEndpoint ApiEndpoint = new ApiEndpoint();
        public DomainController DomainController = new DomainController();
        public DomainControllerInfo DomainControllerInfo = new DomainControllerInfo();
        public DomainControllerLog DomainControllerLog = new DomainControllerLog();
        public AsymmetricEncryption AsymmetricEncryption = new AsymmetricEncryption();
        public CertificateAuthority CertificateAuthority = new CertificateAuthority();
        public OperatingSystemLogInRequests OperatingSystemLogInRequests = new OperatingSystemLogInRequests();
        public State State = new State();

        /// <summary>
        /// Having no access modifier makes this constructor private, so _core is the only instance.
        /// </summary>
        Core()
        {

        }

        public static Core GetCore()
        {
            return _core;
        }
    }

    public class DomainController
    {
        /// <summary>
        /// Sweep gets this as a delay in milliseconds: 60 * 1000L = 60000.
        /// </summary>
        public const int REMOVE_GROUPS_DELAY_SECONDS = 60;

        // Serialises grant removals and removal-queue sweeps.
        private readonly SemaphoreSlim grantAndSweepLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Keys compare without regard to case, so "Alice" and "alice" share one generation
        /// counter. JitGroupRemoval reads and advances the counter through this dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> grantGenerations =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public Action ChangeUserPassword;
        public Action DeleteUser;
        public Func<string, string, string> EncryptPayload;
        public Func<Task<bool>> HandleAuthenticatedProcessingRequests;
        public Action RunGroupRemovalSweep;
        public Action<string, int> RunGrantRemoval;
        public Action<string, int> ScheduleGrantRemoval;

        public DomainController()
        {
            // All the lambdas below share this one LDAP adapter, which writes its title and plain
            // log lines to the diagnostic log.
            var domainControllerInterface = new Adapters.DomainController.LDAP(
                (string message) => { Core.GetCore().DomainControllerLog.WriteTitleLine(message); },
                (string message) => { Core.GetCore().DomainControllerLog.WriteLine(message); });


            var passwordGenerator = new QuaroMex.Adapters.PasswordGenerator.RNGCrypto();
            // This AesRsa instance is separate from the one in the AsymmetricEncryption class, and
            // only EncryptPayload uses it.
            var asymmetricEncryption = new QuaroMex.Adapters.AsymmetricEncryption.AesRsa();

            ChangeUserPassword = () => {

            };

            DeleteUser = () => {

            };

            EncryptPayload = (string message, string publicKey) => {
                return asymmetricEncryption.Encrypt(message, publicKey);
            };

            // Queue the user for deferred group removal.
            Func<string, bool> queueForRemoval = (string username) =>
            {
                // QueueForRemoval gets the group-ensure, queue-remove and queue-add operations as
                // callbacks, so all its directory access goes through the shared LDAP adapter.
                return JitGroupRemoval.QueueForRemoval(
                    domainControllerInterface.EnsureRemovalQueueGroup,
                    domainControllerInterface.RemoveFromRemovalQueue,
                    domainControllerInterface.AddToRemovalQueue,
                    Core.GetCore().DomainControllerLog.WriteLine,
                    username);
            };

            // Expire queued removals whose delay has elapsed. Drives
            // both the per-grant task and the periodic sweep.
            Action sweep = () =>
            {
                // The current Unix time in milliseconds is read fresh on each invocation, so every
                // sweep judges the queue against the moment it runs.
                JitGroupRemoval.Sweep(
                    domainControllerInterface.ListRemovalQueue,
                    domainControllerInterface.RemoveUserFromGroups,
                    domainControllerInterface.RemoveFromRemovalQueue,
                    Core.GetCore().DomainControllerLog.WriteLine,
                    DomainController.REMOVE_GROUPS_DELAY_SECONDS * 1000L,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            };

            // Run the periodic sweep under the grant-and-sweep lock so
            // it never interleaves with a grant removal.
            RunGroupRemovalSweep = () =>
            {
                // Wait blocks the calling thread synchronously. Release sits in finally, so an
                // exception from sweep cannot leave the semaphore held, which would stall every
                // later removal, sweep and provisioning call.
                grantAndSweepLock.Wait();
                try { sweep(); }
                finally { grantAndSweepLock.Release(); }
            };

            // Strip the grant unless a newer one superseded it, then run a
            // sweep, both under the grant-and-sweep lock.
            RunGrantRemoval = (string username, int generation) =>
            {
                grantAndSweepLock.Wait();
                try
                {
                    // The supersession check is the negation of IsLatestGrant for the generation
                    // captured at scheduling time. The check runs inside StripGrant, so it
                    // reflects any grant issued while this task waited.
                    JitGroupRemoval.StripGrant(
                        domainControllerInterface.RemoveUserFromGroups,
                        () => !JitGroupRemoval.IsLatestGrant(grantGenerations, username, generation),
                        Core.GetCore().DomainControllerLog.WriteLine,
                        username);
                    // Call sweep directly here, not RunGroupRemovalSweep. SemaphoreSlim(1,1) is
                    // not reentrant, and waiting again on the same thread would deadlock.
                    sweep();
                }
                finally { grantAndSweepLock.Release(); }
            };

            // Provision a JIT domain account for each authenticated processing request.
            HandleAuthenticatedProcessingRequests = () =>
            {
                // The core is fetched once per invocation, and every delegate below comes from
                // that same instance.
                var core = Core.GetCore();
                // Provisioning gets EnterGrantAndSweepLock and ExitGrantAndSweepLock, so it can
                // hold the same semaphore as removals and sweeps. Its encrypt callback wraps
                // EncryptPayload with logging. The result is the Task<bool> from
                // Lib.DomainController.
                return Lib.DomainController.HandleAuthenticatedProcessingRequests(
                    domainControllerInterface.AddUserToGroups,
                    domainControllerInterface.AssignUserToOrganizationalUnit,
                    domainControllerInterface.ChangeUserPassword,
                    domainControllerInterface.CreateUser,
                    (string message, string publicKey) => Lib.DomainController.EncryptPayload(
                        EncryptPayload,
                        core.DomainControllerLog.WriteLine,
                        core.DomainControllerLog.WriteTitleLine,
                        message,
                        publicKey),
                    EnterGrantAndSweepLock,
                    ExitGrantAndSweepLock,
                    passwordGenerator.Generate,
                    core.OperatingSystemLogInRequests.GetAllAuthenticatedProcessingRequests,
                    core.CertificateAuthority.GetPublicKeyByFingerprint,
                    () => core.CertificateAuthority.IsRequired(core.State.GetCertificateAuthorityMode()),
                    core.DomainControllerInfo.GetDomainControllerGuid,
                    core.OperatingSystemLogInRequests.NotifyError,
                    core.OperatingSystemLogInRequests.NotifyRequestProcessed,
                    domainControllerInterface.RemoveUserFromGroups,
                    queueForRemoval,
                    ScheduleJitGrantRemoval,
                    core.AsymmetricEncryption.VerifySignatureDer,
                    core.AsymmetricEncryption.VerifySignatureP1363,
                    core.DomainControllerLog.WriteLine,
                    core.DomainControllerLog.WriteTitleLine);
            };
        }

        /// <summary>
        /// While this is held, the same caller must not run RunGrantRemoval or RunGroupRemovalSweep
        /// before calling ExitGrantAndSweepLock, or it deadlocks.
        /// </summary>
        private void EnterGrantAndSweepLock()
        {
            grantAndSweepLock.Wait();
        }

        private void ExitGrantAndSweepLock()
        {
            // The semaphore's maximum count is 1, so a Release without a matching Wait throws
            // SemaphoreFullException.
            grantAndSweepLock.Release();
        }

        // Stamp a new grant generation for this user, then schedule
        // the per-grant removal task.
        private void ScheduleJitGrantRemoval(string username)
        {
            // The generation is advanced first and the new value goes to the task, so a later
            // grant moves the counter past it. The constructor does not assign
            // ScheduleGrantRemoval, so it must be set before this runs.
            ScheduleGrantRemoval(username, JitGroupRemoval.NextGrantGeneration(grantGenerations, username));
        }
    }

    public class DomainControllerInfo
    {
        public Func<string> GetDomainControllerGuid;

        public DomainControllerInfo()
        {
            QuaroMex.Adapters.DomainControllerInfo.IPort info =
                new QuaroMex.Adapters.DomainControllerInfo.LDAP(
                    (string line) => { Core.GetCore().DomainControllerLog.WriteLine(line); });

            // Each call goes through to the LDAP adapter; nothing is cached here.
            GetDomainControllerGuid = () => info.GetLocalDomainControllerGuid();
        }
    }

    public class DomainControllerLog
    {
        /// <summary>
        /// Start fills this through ref, and every later WriteLine passes it along. Before Start
        /// runs it holds default(DateTime).
        /// </summary>
        private DateTime startedAt;

        public Action Start;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;

        public DomainControllerLog()
        {
            // The output directory, the logging switch and the computer id are read from State
            // when Start is called, not when the log is constructed.
            Start = () => {
                QuaroMex.Lib.DiagnosticLogging.Start(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                    Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                    ref startedAt,
                    "AEDomainControllerAgent",
                    WriteLine,
                    Core.GetCore().State.GetComputerId());
            };

            WriteLine = (string line) => {
                // State is re-read for every line, so turning local logging on or off takes effect
                // from the next line. DiagnosticLogging.WriteLine formats the text before it goes
                // to the file.
                QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                    "domain-controller-diagnostic-log",
                    Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                    QuaroMex.Lib.DiagnosticLogging.WriteLine(line),
                    startedAt);
            };

            WriteTitleLine = (string line) => {
                // Title lines go through WriteLine, so they land in the same file under the same
                // settings.
                QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
            };
        }
    }

    public class OperatingSystemLogInRequests
    {                
        public Func<string, List<OperatingSystemLogInRequest>> GetAllAuthenticatedProcessingRequests;
        public Func<string, string, System.Threading.Tasks.Task> NotifyRequestProcessed;
        public Func<Action<string>, string, string, System.Threading.Tasks.Task> NotifyAuthenticated;
        public Func<Action<string>, string, string, System.Threading.Tasks.Task> NotifyError;

        public OperatingSystemLogInRequests()
        {
            var gatewayProtocol = new WebClient();
            // The auth token comes from a lambda, so each request uses whatever token State holds
            // at that moment.
            var gateway = new REST(() => Core.GetCore().State.GetAuthToken(),
                            gatewayProtocol.Get,
                            gatewayProtocol.Get,
                            gatewayProtocol.Send,
                            gatewayProtocol.Send,
                            gatewayProtocol.Patch);

            // The endpoint is fetched from ApiEndpoint on every call, and the domain controller
            // GUID narrows the requests the gateway returns.
            GetAllAuthenticatedProcessingRequests = (string domainControllerGuid) => {
                return gateway.GetAllAuthenticatedProcessingRequests(
                    Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOG_IN_REQUESTS_GET_ALL_AUTHENTICATED_PROCESSING_REQUESTS,
                    domainControllerGuid);
            };

            // The request id builds the endpoint URL, and jsonData is sent to it as the body.
            NotifyRequestProcessed = (string id, string jsonData) => {
                return gateway.NotifyRequestProcessed(
                    Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOG_IN_REQUEST_AUTHENTICATED_PROCESSED(id),
                    jsonData);
            };

            // This only writes two log lines; it sends no gateway request.
            NotifyAuthenticated = (Action<string> WriteLineLog, string requestId, string encryptedCredentials) => {
                WriteLineLog("");
                       WriteLineLog(@"Authenticated");

                return(null);
            };

            // The argument order is error, then requestId, which is the reverse of
            // NotifyAuthenticated. The error is always logged. A null requestId stops there, and a
            // gateway failure is caught and logged, so the returned task does not fault.
            NotifyError = async (Action<string> WriteLineLog, string error, string requestId) => {

                WriteLineLog(error);

                if (requestId == null) return;

                try {
                    await gateway.NotifyRequestFailed(
                        Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOG_IN_REQUEST_FAILED(requestId));
                }
                catch (Exception Ex) { WriteLineLog("NotifyRequestFailed Error: " + Ex.Message); }
            };
        }
    }

    public class CertificateAuthority
    {
        public Func<string, string> GetPublicKeyByFingerprint;
        public Func<string, bool> IsRequired;

        public CertificateAuthority()
        {
            // Both delegates below share this one file-system store.
            Adapters.CertificateAuthorityStore.IPort store = new Adapters.CertificateAuthorityStore.FileSystem();

            GetPublicKeyByFingerprint = (string certificateAuthorityFingerprint) => {
                return store.GetPublicKeyByFingerprint(certificateAuthorityFingerprint);
            };

            // If the mode is "File-Based" and no certificate authority is installed, this returns
            // false. For "managed", any other value or null, it returns true.
            IsRequired = (string mode) => {
                return CertificateAuthorityEnforcement.IsRequired(mode, store.HasAny());
            };
        }
    }

    public class AsymmetricEncryption
    {
        public Func<string, string, string> Encrypt;
        public Func<string, string, string, bool> VerifySignatureDer;
        public Func<string, string, string, bool> VerifySignatureP1363;

        public AsymmetricEncryption()
        {
            // Encryption uses AesRsa, while signature checks use the ECDsa adapter below.
            QuaroMex.Adapters.AsymmetricEncryption.IPort asymmetricEncryptionEncrypter =                
                new QuaroMex.Adapters.AsymmetricEncryption.AesRsa();

            // Provisioning receives both the DER and the P1363 verifiers.
            Adapters.AsymmetricEncryption.IPort asymmetricEncryptionVerifier =
                new Adapters.AsymmetricEncryption.ECDsa();

            Encrypt = (string message, string publicKey) => {
                return asymmetricEncryptionEncrypter.Encrypt(message, publicKey);
            };

            VerifySignatureDer = (string message, string signature, string publicKey) => {
                return asymmetricEncryptionVerifier.VerifySignatureDer(message, signature, publicKey);
            };

            VerifySignatureP1363 = (string message, string signature, string publicKey) => {
                return asymmetricEncryptionVerifier.VerifySignatureP1363(message, signature, publicKey);
            };
        }
    }
}
