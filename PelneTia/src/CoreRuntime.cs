using QuaroMex.Entities;
using PelneTia.Lib.Common;
using PelneTia.Lib.Overlay;

namespace PelneTia
{
    /// <summary>
    /// Holds the services the launcher uses, so they can be passed around as one object. Every
    /// property is set once in the constructor and never changed afterwards.
    /// </summary>
    internal class CoreRuntime
    {
        public ApiEndpoint ApiEndpoint { get; private set; }
        public Authentication Authentication { get; private set; }
        public Settings Settings { get; private set; }
        public State State { get; private set; }
        public TechnicianModeSessions TechnicianModeSessions { get; private set; }
        public EventLogging EventLogging { get; private set; }
        public Adapters.AgentCommandIssuer.IPort AgentCommandIssuer { get; private set; }

        public CoreRuntime(
            ApiEndpoint apiEndpoint,
            Authentication authentication,
            Settings settings,
            State state,
            TechnicianModeSessions technicianModeSessions,
            EventLogging eventLogging,
            Adapters.AgentCommandIssuer.IPort agentCommandIssuer )
        {
            ApiEndpoint = apiEndpoint;
            Authentication = authentication;
            Settings = settings;
            State = state;
            TechnicianModeSessions = technicianModeSessions;
            EventLogging = eventLogging;
            AgentCommandIssuer = agentCommandIssuer;
        }
    }
}
