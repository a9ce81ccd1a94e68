/*
 * Builds a one-time approval record from the trigger, elevation type and user name, appends it to
 * the given list, and hands the whole list to the caller's save delegate.
 */
using System;
using System.Collections.Generic;
using QuaroMex.Entities;
using QuaroMex.Properties;

namespace QuaroMex.Lib
{
    /// <summary>
    /// The OneTimeApprovals class definition.
    /// </summary>
    public class OneTimeApprovals
    {
        static public void Create(string triggerId, string elevationTypeRaw, ELEVATION_TYPE elevationType, string userName, List<State.OneTimeApproval> allOneTimeApprovals, Action<List<State.OneTimeApproval>> Save)
        {
            State.OneTimeApproval oneTimeApproval = new State.OneTimeApproval() {
                TriggerIdentifier = triggerId, 
                ElevationTypeRaw = elevationTypeRaw, 
                ElevationType = elevationType,
                UserName = userName
            };

            // A null list is replaced by a new one, so Save receives only this approval; the
            // caller's own variable still holds null.
            if(allOneTimeApprovals == null)
            {
                allOneTimeApprovals = new List<State.OneTimeApproval>();
            }
            
            allOneTimeApprovals.Add(oneTimeApproval);

            Save.Invoke(allOneTimeApprovals);
        }

    }
}
