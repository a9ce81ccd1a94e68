/*
 * Builds the process-wide object graph and exposes the launcher use cases to the UI. Core.GetCore
 * creates one Core per process through CoreFactory, which wires registry settings, State, event
 * logging, authentication, the file-system command issuer and two REST session gateways sharing
 * one WebClient into a CoreRuntime. LauncherUseCases holds UI callbacks that start as no-ops until
 * ConfigureUi replaces them, so ConfigureUi must run before RunStartupAsync for anything to reach
 * the screen. RunStartupAsync hands those callbacks and runtime operations to LauncherFlow. The
 * offline path renders a challenge QR code and, on a valid response, grants technician mode
 * locally.
 */
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.GatewayProtocol;
using QuaroMex.Adapters.Logging;
using QuaroMex.Adapters.QrCodeRenderer;
using QuaroMex.Adapters.Storage;
using QuaroMex.Adapters.TechnicianModeSessionsGateway;
using QuaroMex.Entities;
using QuaroMex.Lib;
using PelneTia.Adapters.AgentCommandIssuer;
using PelneTia.Adapters.TechnicianModeSessionsGateway;
using PelneTia.Lib;
using PelneTia.Lib.Common;
using PelneTia.Lib.Launcher;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;

namespace PelneTia
{
    /// <summary>
    /// Holds the runtime and the three use-case groups. The constructor is internal, so instances
    /// come from CoreFactory.
    /// </summary>
    public class Core
    {
        /// <summary>
        /// Cached instance for GetCore, null until the first call.
        /// </summary>
        private static Core _core;
        internal CoreRuntime Runtime { get; private set; }
        public CoreUseCases UseCases { get; private set; }

        internal Core(CoreRuntime runtime, LauncherUseCases launcherUseCases, OverlayUseCases overlayUseCases, TicketingUseCases ticketingUseCases)
        {
            Runtime = runtime;

            UseCases = new CoreUseCases(
                launcherUseCases,
                overlayUseCases,
                ticketingUseCases
            );
        }

        /// <summary>
        /// Builds a new Core on every call, unlike GetCore, which reuses the cached one.
        /// </summary>
        public static Core CreateForCurrentProcess()
        {
            return CoreFactory.Create();
        }

        public static Core GetCore()
        {
            // The first call builds the graph and later calls return the same instance, so callers
            // of GetCore share one State and one CoreRuntime.
            if (_core == null)
            {
                _core = CreateForCurrentProcess();
            }
            return _core;
        }
    }

    internal static class CoreFactory
    {
        /// <summary>
        /// Carries what Create needs besides the runtime: State and sessions for ticketing, and the
        /// QR renderer for the launcher.
        /// </summary>
        private sealed class CompositionContext
        {
            public CoreRuntime Runtime { get; set; }
            public State State { get; set; }
            public TechnicianModeSessions TechnicianModeSessions { get; set; }
            public QuaroMex.Adapters.QrCodeRenderer.IPort QrCodeRenderer { get; set; }
        }

        public static Core Create()
        {
            var composition = BuildCompositionContext();

            var launcherUseCases = new LauncherUseCases(
                composition.Runtime,
                composition.QrCodeRenderer
            );

            var overlayUseCases = new OverlayUseCases(
                composition.Runtime
            );

            var ticketingUseCases = new TicketingUseCases(
                composition.State,
                composition.TechnicianModeSessions
            );

            // Launcher and overlay use cases receive the same CoreRuntime instance.
            return new Core(composition.Runtime, launcherUseCases, overlayUseCases, ticketingUseCases);
        }

        private static CompositionContext BuildCompositionContext()
        {
            var apiEndpoint = new ApiEndpoint();
            // Two separate crypto adapters are built from the same key. The first backs the
            // registry settings and the second is given to State.
            var EncryptionAdapter = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            var agentConfigCryptoAdapter = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            var qrCodeRendererAdapter = new QuaroMex.Adapters.QrCodeRenderer.QRCoder();
            var webClientGatewayProtocol = new WebClient();

            var windowsEventLoggingAdapter = new WindowsEvent();
            // Settings are stored under a fixed HKLM key and value name. The adapter's decrypt and
            // encrypt methods are passed as delegates for reads and writes, along with the
            // ObjectOperations delegates.
            var registryAdapter = new EncryptedRegistrySettings(
                Registry.LocalMachine,
                "SOFTWARE\\Valnorio",
                "Settings",
                EncryptionAdapter.DecryptString,
                EncryptionAdapter.EncryptString,
                ObjectOperations.ObjectGetValue,
                ObjectOperations.ObjectSetValue,
                ObjectOperations.ObjectToString
            );

            var settings = new Settings(registryAdapter);
            // State is declared null before EventLogging so the logging lambda can capture the
            // variable. Until State is assigned below, the null check makes the enabled flag read
            // false.
            State state = null;

            var eventLogging = new EventLogging(
                getWindowsEventLoggingEnabled: () => state != null && state.GetWindowsEventLoggingEnabled(),
                windowsEventLoggingAdapter
            );

            // State gets its own crypto adapter and a TechnicianModeClient over the agent pipe,
            // whose callback argument is a no-op here.
            state = new State(
                agentConfigCryptoAdapter,
                new TechnicianModeClient(new AgentPipeClient(), _ => { })
            );

            // Authentication reads active users and the auth type from State through method-group
            // delegates each time it needs them.
            var authentication = new Authentication(
                getActiveUsers: state.GetActiveUsers,
                getTechnicianModeAuthType: state.GetTechnicianModeAuthType
            );

            PelneTia.Adapters.AgentCommandIssuer.IPort agentCommandIssuer = new FileSystemAgentCommandIssuer();
            // Both gateways read the auth token through a lambda on every use, so a token later
            // stored in State is picked up. The launcher gateway gets GetAsync for both delegate
            // slots, while the portal gateway gets the synchronous Get and Send.
            var technicianModeSessionsGateway = new PelneTia.Adapters.TechnicianModeSessionsGateway.REST(
                () => state.GetAuthToken(),
                webClientGatewayProtocol.GetAsync,
                webClientGatewayProtocol.GetAsync
            );
            var portalTechnicianModeSessionsGateway = new QuaroMex.Adapters.TechnicianModeSessionsGateway.REST(
                () => state.GetAuthToken(),
                webClientGatewayProtocol.Get,
                webClientGatewayProtocol.Send
            );

            // Combines the endpoint, token getter and both gateways. This one instance is shared
            // by CoreRuntime and TicketingUseCases.
            var technicianModeSessions = new TechnicianModeSessions(
                () => state.GetAuthToken(),
                apiEndpoint,
                technicianModeSessionsGateway,
                portalTechnicianModeSessionsGateway
            );

            var runtime = new CoreRuntime(
                apiEndpoint,
                authentication,
                settings,
                state,
                technicianModeSessions,
                eventLogging,
                agentCommandIssuer
            );

            return new CompositionContext
            {
                Runtime = runtime,
                State = state,
                TechnicianModeSessions = technicianModeSessions,
                QrCodeRenderer = qrCodeRendererAdapter
            };
        }
    }

    public class LauncherUseCases
    {
        private readonly CoreRuntime runtime;
        private readonly QuaroMex.Adapters.QrCodeRenderer.IPort qrCodeRenderer;

        /// <summary>
        /// UI callbacks. Each starts as a no-op default so the use cases can run before ConfigureUi
        /// without null checks.
        /// </summary>
        private Func<string, byte[]> renderQrCode;
        private Action showLoading;
        private Action<byte[]> showQrPanel;
        private Func<byte[], Func<string, bool>, Task<bool>> showOfflineChallengeAsync;
        private Action showErrorCannotCreateSession;
        private Action hideHost;
        private Action showHost;
        private Func<TechnicianModeSession, OverlayCloseAction> showOverlayModal;
        private Action<int> requestShutdown;
        private Action showRequestDenied;

        internal LauncherUseCases(CoreRuntime runtime, QuaroMex.Adapters.QrCodeRenderer.IPort qrCodeRenderer)
        {
            this.runtime = runtime;
            this.qrCodeRenderer = qrCodeRenderer;

            // The session id is wrapped in an anonymous object with a sessionId property before
            // rendering, rather than passed as a bare string.
            renderQrCode = (sessionId) => qrCodeRenderer.RenderToPngBytes(new { sessionId });
            showLoading = () => { };
            showQrPanel = (qrImage) => { };
            // The default offline challenge reports failure, so without a configured UI the
            // offline path never grants technician mode.
            showOfflineChallengeAsync = (qrImage, validateResponse) => Task.FromResult(false);
            showErrorCannotCreateSession = () => { };
            hideHost = () => { };
            showHost = () => { };
            // The default overlay result is Exit.
            showOverlayModal = (session) => OverlayCloseAction.Exit;
            requestShutdown = (exitCode) => { };
            showRequestDenied = () => { };
        }

        public void ConfigureUi(
            Action showLoading,
            Action<byte[]> showQrPanel,
            Func<byte[], Func<string, bool>, Task<bool>> showOfflineChallengeAsync,
            Action showErrorCannotCreateSession,
            Action hideHost,
            Action showHost,
            Func<TechnicianModeSession, OverlayCloseAction> showOverlayModal,
            Action<int> requestShutdown,
            Action showRequestDenied)
        {
            // Each null argument falls back to the same default as in the constructor, so a
            // partial configuration leaves the other callbacks as no-ops.
            this.showLoading = showLoading ?? (() => { });
            this.showQrPanel = showQrPanel ?? ((qrImage) => { });
            this.showOfflineChallengeAsync = showOfflineChallengeAsync ?? ((qrImage, validateResponse) => Task.FromResult(false));
            this.showErrorCannotCreateSession = showErrorCannotCreateSession ?? (() => { });
            this.hideHost = hideHost ?? (() => { });
            this.showHost = showHost ?? (() => { });
            this.showOverlayModal = showOverlayModal ?? ((session) => OverlayCloseAction.Exit);
            this.requestShutdown = requestShutdown ?? ((exitCode) => { });
            this.showRequestDenied = showRequestDenied ?? (() => { });
        }

        /// <summary>
        /// A null bindings object makes every argument null, which resets all callbacks to their
        /// defaults.
        /// </summary>
        public void ConfigureUi(LauncherUiBindings bindings)
        {
            ConfigureUi(
                bindings?.ShowLoading,
                bindings?.ShowQrPanel,
                bindings?.ShowOfflineChallengeAsync,
                bindings?.ShowErrorCannotCreateSession,
                bindings?.HideHost,
                bindings?.ShowHost,
                bindings?.ShowOverlayModal,
                bindings?.RequestShutdown,
                bindings?.ShowRequestDenied
            );
        }

        /// <summary>
        /// Pass-throughs to OfflineChallengePolicy for response-code entry: character filter,
        /// sanitizing, completeness check, and the cooldown for a given count of failed attempts.
        /// </summary>
        public bool IsOfflineResponseCodeChar(char c) => OfflineChallengePolicy.IsResponseCodeChar(c);

        public string SanitizeOfflineResponseCode(string raw) => OfflineChallengePolicy.SanitizeResponseCode(raw);

        public bool IsOfflineResponseCodeComplete(string text) => OfflineChallengePolicy.IsResponseCodeComplete(text);

        public TimeSpan GetOfflineRetryCooldown(int failedAttempts) => OfflineChallengePolicy.RetryCooldown(failedAttempts);

        /// <summary>
        /// Returns true only when a challenge was built, the UI reported a valid response, and
        /// State accepted the offline grant. Every other outcome yields false.
        /// </summary>
        private async Task<bool> TryOfflineTechnicianAuthenticationAsync()
        {
            string responseCodePlaintext;
            byte[] qrImage;
            try
            {
                var offlinePublicKey = runtime.State.GetOfflinePublicKey();
                // Without an offline public key or a computer id no challenge can be formed, so
                // the offline path returns false.
                if (string.IsNullOrEmpty(offlinePublicKey))
                {
                    return false;
                }

                var computerId = runtime.State.GetComputerId();
                if (string.IsNullOrEmpty(computerId))
                {
                    return false;
                }

                string challengeCode;
                (challengeCode, responseCodePlaintext) = OfflineTechModeFlow.GenerateChallenge(computerId, offlinePublicKey);
                // The challenge code is encoded into the QR data, while the expected response
                // stays in memory for the validator closure below.
                qrImage = qrCodeRenderer.RenderToPngBytes(
                    new { data = QuaroMex.Lib.OfflineChallengeResponse.EncodeOfflineChallengeData(challengeCode) });
            }
            catch (Exception)
            {
                // Any exception while building the challenge or its QR image means offline
                // authentication is unavailable.
                return false;
            }

            // The UI receives the QR image and a validator that compares user input with the
            // expected plaintext through OfflineTechModeFlow. The awaited bool is the UI's final
            // verdict.
            var authenticated = await showOfflineChallengeAsync(
                qrImage,
                (userInput) => OfflineTechModeFlow.ValidateResponse(responseCodePlaintext, userInput));

            if (!authenticated)
            {
                return false;
            }

            // The grant is created from the current UTC time. Its lifetime is decided by
            // TechnicianModeSessionPolicy.
            var session = TechnicianModeSessionPolicy.CreateOfflineGrant(DateTime.UtcNow);
            if (!runtime.State.EnableTechnicianMode(session, "Offline Tech Launcher (E4D7B1)"))
            {
                return false;
            }

            // The agent is asked to refresh its state only after State has accepted the grant.
            runtime.AgentCommandIssuer.RequestSendStateRefresh();
            return true;
        }

        /// <summary>
        /// Most callbacks are passed as the delegates current at this call, so a later ConfigureUi
        /// does not change them for this run. ShowQrPanel and TryOfflineAuthenticationAsync read
        /// the fields only when invoked.
        /// </summary>
        public Task RunStartupAsync()
        {
            return LauncherFlow.RunAsync(
                SetPreviousElevationMode: runtime.State.SetPreviousElevationMode,
                GetTechnicianMode: runtime.State.GetTechnicianMode,
                GetElevationMode: runtime.State.GetElevationMode,
                ShouldAuthenticate: runtime.Authentication.ShouldAuthenticate,
                GetTechnicianModeSession: runtime.State.GetTechnicianModeSession,
                ShowLoading: showLoading,
                ShowQrPanel: (sessionId) => showQrPanel(renderQrCode(sessionId)),
                ShowErrorCannotCreateSession: showErrorCannotCreateSession,
                HideHost: hideHost,
                ShowHost: showHost,
                ShowOverlayModal: showOverlayModal,
                RequestShutdown: requestShutdown,
                CreateSession: runtime.TechnicianModeSessions.Create,
                SetSessionId: runtime.TechnicianModeSessions.SetSessionId,
                GetById: runtime.TechnicianModeSessions.GetById,
                Delay: (milliseconds) => Task.Delay(milliseconds),
                TryOfflineAuthenticationAsync: () => TryOfflineTechnicianAuthenticationAsync(),
                TurnOffTechnicianMode: () => TechnicianModeActions.TurnOffTechnicianMode(runtime.State.GetElevationMode, runtime.State.GetPreviousElevationMode, runtime.State.SetElevationMode, runtime.State.DisableTechnicianMode, runtime.AgentCommandIssuer.RequestSendStateRefresh),
                TechnicianModeAuthenticated: (ticket) => runtime.EventLogging.TechnicianModeAuthenticated(ticket),
                EnableTechnicianMode: (ticket) =>
                {
                    // The online ticket path matches the offline one: a refresh is requested only
                    // when State accepts the ticket.
                    if (!runtime.State.EnableTechnicianMode(ticket, "Tech Launcher (C217FA)"))
                    {
                        return false;
                    }

                    runtime.AgentCommandIssuer.RequestSendStateRefresh();
                    return true;
                },
                SetTechnicianBypassModeFromLauncher: () =>
                {
                    // Bypass mode is set directly without a ticket, and then the agent is told to
                    // refresh.
                    runtime.State.SetElevationMode(QuaroMex.Lib.State.ELEVATION_MODE.TechnicianBypass);
                    runtime.AgentCommandIssuer.RequestSendStateRefresh();
                },
                ShowRequestDenied: showRequestDenied
            );
        }

        public Task<ApprovalRequestResult> RequestApprovalAsync()
        {
            return runtime.TechnicianModeSessions.RequestApproval();
        }

        public void RequestTechnicianModeLauncherRelaunchFromNonSystemProcess()
        {
            // Asks the agent, through the command issuer, to relaunch the launcher, passing
            // State's common data path. App calls this when it is not running as SYSTEM.
            runtime.AgentCommandIssuer.RequestTechnicianModeLauncherRelaunch(
                runtime.State.GetCommonDataPath());
        }

        public void EnsureLocalAgentCommandInfrastructure()
        {
            // App calls this once it runs as SYSTEM, before the launcher window is created.
            runtime.AgentCommandIssuer.EnsureLocalCommandInfrastructure();
        }
    }
}
