/*
 * Process-wide singleton holding the launcher's components, which other classes reach through
 * GetCore(), plus two agent IPC calls for just-in-time logon. Component delegates call
 * Core.GetCore() when invoked, not when built, so they work only after the static instance is
 * assigned.
 */
namespace AEOperatingSystemLogInRequestLauncher
{
    public class Core
    {
        private readonly QuaroMex.Adapters.AgentIpc.IAgentPipeClient agent = new QuaroMex.Adapters.AgentIpc.AgentPipeClient();

        /// <summary>
        /// Sends the attempt to the agent under the GetParameters operation, with RequestTimeout as
        /// the limit, and returns the JitLogonStart reply.
        /// </summary>
        public QuaroMex.Entities.JitLogonStart GetJitParameters(QuaroMex.Entities.JitLogonAttempt attempt) =>
            agent.Request<QuaroMex.Entities.JitLogonAttempt, QuaroMex.Entities.JitLogonStart>(QuaroMex.Entities.JitLogonOperations.GetParameters, attempt,
                QuaroMex.Entities.JitLogonOperations.RequestTimeout);

        /// <summary>
        /// Same agent round trip under ReportAuthentication, with the agent's answer typed as a
        /// bool.
        /// </summary>
        public bool ReportJitAuthentication(QuaroMex.Entities.JitLogonAuthentication authentication) =>
            agent.Request<QuaroMex.Entities.JitLogonAuthentication, bool>(QuaroMex.Entities.JitLogonOperations.ReportAuthentication, authentication,
                QuaroMex.Entities.JitLogonOperations.RequestTimeout);

        public QuaroMex.Entities.ApiEndpoint ApiEndpoint = new QuaroMex.Entities.ApiEndpoint();
        public QuaroMex.Adapters.QrCodeRenderer.IPort QrCodeRenderer = new QuaroMex.Adapters.QrCodeRenderer.QRCoder();
        public DomainControllerInfo DomainControllerInfo = new DomainControllerInfo();
        public OperatingSystemLogInRequestLauncherLog OperatingSystemLogInRequestLauncherLog = new OperatingSystemLogInRequestLauncherLog();
        public OperatingSystemLogInRequests OperatingSystemLogInRequests = new OperatingSystemLogInRequests();
        public State State = new State();

        Core() {
        }

        public static Core GetCore() {
            return _core;
        }

        static readonly Core _core = new Core();
    }
}
