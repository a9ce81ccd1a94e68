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

        public string GetComputerId()
        {
            return QuaroMex.Lib.State.GetComputerId( this.encryption.DecryptString );
        }

        public string GetOfflinePublicKey()
        {
            return QuaroMex.Lib.State.GetOfflinePublicKey( this.encryption.DecryptString );
        }

        public string GetAuthToken()
        {
            return QuaroMex.Lib.State.GetAuthToken( this.encryption.DecryptString );
        }

        public ELEVATION_MODE GetElevationMode()
        {
            return QuaroMex.Lib.State.GetElevationMode( this.encryption.DecryptString );
        }

        public void SetElevationMode( ELEVATION_MODE value )
        {
            QuaroMex.Lib.State.SetElevationMode( this.encryption.DecryptString, this.encryption.EncryptString, value );
        }

        public ELEVATION_MODE GetPreviousElevationMode()
        {
            return QuaroMex.Lib.State.GetPreviousElevationMode( this.encryption.DecryptString );
        }

        public void SetPreviousElevationMode( ELEVATION_MODE value )
        {
            QuaroMex.Lib.State.SetPreviousElevationMode( this.encryption.DecryptString, this.encryption.EncryptString, value );
        }

        public TECHNICIAN_MODE_AUTH_TYPE GetTechnicianModeAuthType()
        {
            return QuaroMex.Lib.State.GetTechnicianModeAuthType( this.encryption.DecryptString );
        }

        public bool GetWindowsEventLoggingEnabled()
        {
            return QuaroMex.Lib.State.GetWindowsEventLoggingEnabled( this.encryption.DecryptString );
        }

        public int GetTechnicianModeTimeoutInterval()
        {
            return Lib.Common.State.GetTechnicianModeTimeoutInterval( this.encryption.DecryptString );
        }

        public bool GetShowTicketsForAllCompanies()
        {
            return Lib.Common.State.GetShowTicketsForAllCompanies( this.encryption.DecryptString );
        }

        public void SetShowTicketsForAllCompanies( bool value )
        {
            Lib.Common.State.SetShowTicketsForAllCompanies( this.encryption.DecryptString, this.encryption.EncryptString, value );
        }
    }
}
