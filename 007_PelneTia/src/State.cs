using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using PelneTia.Lib.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;

namespace PelneTia
{
    public class State
    {
        private readonly QuaroMex.Adapters.Encryption.IPort encryption;
        private readonly ITechnicianModeClient technicianMode;

        public State( QuaroMex.Adapters.Encryption.IPort encryption, ITechnicianModeClient technicianMode )
        {
            this.encryption = encryption;
            this.technicianMode = technicianMode;
        }

        public string GetCommonDataPath()
        {
            return QuaroMex.Lib.State.GetCommonDataPath();
        }

        public List<ActiveUser> GetActiveUsers()
        {
            return QuaroMex.Lib.State.GetActiveUsers();
        }

        /// <summary>
        /// Unlike TryGetTechnicianMode, this reads Enabled from GetStatus() directly and has no
        /// null fallback.
        /// </summary>
        public bool GetTechnicianMode()
        {
            return this.technicianMode.GetStatus().Enabled;
        }

        /// <summary>
        /// Returns null when TryGetStatus returns null, letting callers tell "unknown" apart from
        /// "disabled".
        /// </summary>
        public bool? TryGetTechnicianMode()
        {
            return this.technicianMode.TryGetStatus()?.Enabled;
        }

        public bool EnableTechnicianMode( TechnicianModeSession session, string changedBy )
        {
            return this.technicianMode.Enable( session, changedBy );
        }

        public bool DisableTechnicianMode( string changedBy )
        {
            return this.technicianMode.Disable( changedBy );
        }

        /// <summary>
        /// When the status carries no session, an empty TechnicianModeSession is returned instead
        /// of null.
        /// </summary>
        public TechnicianModeSession GetTechnicianModeSession()
        {
            return this.technicianMode.GetStatus().Session
                ?? new TechnicianModeSession();
        }
    }
}
