/*
 * Collects what was gathered when a UAC prompt was tripped: the raw path, the parsed trigger, the
 * user, recent processes, computer security details, the elevation mode and the technician-mode
 * state.
 */
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class UacTrippedPayloadData
    {
        public string RawPath;
        public UacTrigger Trigger;
        public List<object> AllElementValues;
        public UacUser User;
        /// <summary>
        /// This field is dynamic and AllElementValues above is a List of object, so their shape is
        /// not checked at compile time and consumers discover it only at run time.
        /// </summary>
        public dynamic RecentProcesses;
        public ComputerSecurityInfo ComputerSecurityInfo;
        public string ElevationMode;
        public bool IsTechnicianModeEnabled;
        /// <summary>
        /// The constructor does not check that TechnicianModeSession agrees with
        /// IsTechnicianModeEnabled.
        /// </summary>
        public TechnicianModeSession TechnicianModeSession;

        public UacTrippedPayloadData(string rawPath, UacTrigger trigger, List<object> allElementValues,
            UacUser user, dynamic recentProcesses, ComputerSecurityInfo computerSecurityInfo,
            string elevationMode, bool isTechnicianModeEnabled, TechnicianModeSession technicianModeSession)
        {
            RawPath = rawPath;
            Trigger = trigger;
            AllElementValues = allElementValues;
            User = user;
            RecentProcesses = recentProcesses;
            ComputerSecurityInfo = computerSecurityInfo;
            ElevationMode = elevationMode;
            IsTechnicianModeEnabled = isTechnicianModeEnabled;
            TechnicianModeSession = technicianModeSession;
        }
    }
}
