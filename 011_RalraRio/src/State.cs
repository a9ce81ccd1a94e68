using System;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Newtonsoft.Json;
using Microsoft.Win32;
using QuaroMex.Adapters.Storage;
using QuaroMex.Adapters.Encryption;

namespace RalraRio
{
    /// <summary>
    /// Settings exposed as delegates so each read returns the host agent's current value rather
    /// than a copy taken at startup.
    /// </summary>
    public class State
    {
        public Func<string> GetAuthToken;
        public Func<AutoBlockerConfiguration> GetAutoBlockerConfiguration;
        public Action<AutoBlockerConfiguration> SetAutoBlockerConfiguration;
        public Func<string> GetComputerId;
        public Func<string> GetDiagnosticLoggingOutputDirectory;
        /// <summary>
        /// Plain field, unlike its neighbours, so it holds only what was last written and does not
        /// follow the host live.
        /// </summary>
        public bool IsAgentEnabled;
        public Func<bool> IsLocalDiagnosticLoggingEnabled;
        public Func<bool> GetTechnicianMode;
        public Func<TechnicianModeSession> GetTechnicianModeSession;
        public Func<bool> GetWindowsEventLoggingEnabled;
    }
}
