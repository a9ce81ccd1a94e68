using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using System;

namespace PelneTia
{
    /// <summary>
    /// The agent's technician-mode state as the launcher sees it.
    /// </summary>
    public interface ITechnicianModeClient
    {
        TechnicianModeStatus GetStatus();
        TechnicianModeStatus TryGetStatus();
        bool Enable( TechnicianModeSession session, string changedBy );
        bool Disable( string changedBy );
    }

    /// <summary>
    /// Asks the agent over its pipe (the technician-mode.* operations). GetStatus throws when the
    /// agent cannot answer; the other calls hand the failure to onError and report null or false.
    /// </summary>
    public class TechnicianModeClient : ITechnicianModeClient
    {
        private readonly IAgentPipeClient agent;
        private readonly Action<Exception> onError;

        public TechnicianModeClient( IAgentPipeClient agent, Action<Exception> onError )
        {
            this.agent = agent;
            this.onError = onError ?? ( _ => { } );
        }

        public TechnicianModeStatus GetStatus()
        {
            return agent.Request<TechnicianModeQuery, TechnicianModeStatus>(
                TechnicianModeOperations.GetStatus, new TechnicianModeQuery(), TechnicianModeOperations.RequestTimeout );
        }

        public TechnicianModeStatus TryGetStatus()
        {
            try
            {
                return GetStatus();
            }
            catch( Exception ex )
            {
                onError( ex );
                return null;
            }
        }

        public bool Enable( TechnicianModeSession session, string changedBy )
        {
            try
            {
                return agent.Request<TechnicianModeGrant, bool>(
                    TechnicianModeOperations.Enable,
                    new TechnicianModeGrant { Session = session, ChangedBy = changedBy },
                    TechnicianModeOperations.EnableTimeout );
            }
            catch( Exception ex )
            {
                onError( ex );
                return false;
            }
        }

        public bool Disable( string changedBy )
        {
            try
            {
                return agent.Request<TechnicianModeChange, bool>(
                    TechnicianModeOperations.Disable,
                    new TechnicianModeChange { ChangedBy = changedBy },
                    TechnicianModeOperations.RequestTimeout );
            }
            catch( Exception ex )
            {
                onError( ex );
                return false;
            }
        }
    }
}
