/*
 * Collects helpers around technician mode: switching it off, deciding whether approval is needed,
 * plain data shapes for ticketing, and reading or writing one encrypted settings blob in the
 * registry. Each dependency that touches mode state, encryption or refresh arrives as a delegate,
 * so these methods keep no state of their own. Each settings method opens the registry key and
 * decrypts with the caller's function. It then deserializes the full Settings object, and the
 * setter re-serializes and re-encrypts that whole object before writing it back.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Net.NetworkInformation;

using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace PelneTia.Lib.Common
{
    public static class TechnicianModeActions
    {
        /// <summary>
        /// Turns technician mode off by one of two routes, chosen from the current elevation mode,
        /// then requests a state refresh. Returns false only when the disable callback reports
        /// failure, and in that case no refresh is requested.
        /// </summary>
        public static bool TurnOffTechnicianMode(
            Func<ELEVATION_MODE> GetElevationMode,
            Func<ELEVATION_MODE> GetPreviousElevationMode,
            Action<ELEVATION_MODE> SetElevationMode,
            Func<string, bool> DisableTechnicianMode,
            Action RequestSendStateRefresh)
        {
            var currentElevationMode = GetElevationMode();

            // When the elevation mode itself is TechnicianBypass, the previously saved mode is
            // restored instead of calling the disable routine.
            if (currentElevationMode == ELEVATION_MODE.TechnicianBypass)
            {
                var lastMode = GetPreviousElevationMode();
                SetElevationMode(lastMode);
            }
            else
            {
                // The label text is passed unchanged to the disable callback; a false result ends
                // the method before any refresh.
                var result = DisableTechnicianMode("Tech Launcher (099F60)");
                if (result == false)
                {
                    return false;
                }
            }

            // Reached after either route succeeds, so the refresh reflects the restored or
            // disabled mode.
            RequestSendStateRefresh();
            return true;
        }
    }

    public class Authentication
    {
        /// <summary>
        /// For Auto, the decision comes from the user's groups. For any other type, the result is
        /// true only when the type is On. Example: Auto with groups whose Sids all differ from the
        /// literal below gives false, while On gives true regardless of the user.
        /// </summary>
        public static bool ShouldAuthenticate(
            TECHNICIAN_MODE_AUTH_TYPE authType,
            ActiveUser activeUser)
        {
            if (authType == TECHNICIAN_MODE_AUTH_TYPE.Auto)
            {
                // When membership cannot be checked because the user or its groups are missing or
                // empty, Auto falls back to requiring authentication.
                if (activeUser == null || activeUser.Groups == null || activeUser.Groups.Count == 0)
                {
                    return true;
                }

                foreach (var group in activeUser.Groups)
                {
                    // Compared with ordinary string equality, so the match is exact and
                    // case-sensitive; one matching group is enough.
                    if (group.Sid == "S-1-5-32-544")
                    {
                        return true;
                    }
                }

                return false;
            }

            return authType == TECHNICIAN_MODE_AUTH_TYPE.On;
        }
    }

    /// <summary>
    /// Of these flags, the overlay policy reads only Enabled and DisabledReason; a null config
    /// there is treated as disabled.
    /// </summary>
    public class TicketingConfig
    {
        public bool Enabled { get; set; }
        public string DisabledReason { get; set; }
        public bool HasTicketGroups { get; set; }
        public string TicketGroupAlias { get; set; }
        public string TicketSubjectAlias { get; set; }
        public string DefaultTicketSubject { get; set; }
        public bool IsStatusRequired { get; set; }
        public bool CanFilterTicketsByCompany { get; set; }
        public bool IsContiguousTimeEnabled { get; set; }
        public bool IsTicketTypeEnabled { get; set; }
        public bool IsTicketTypeRequired { get; set; }
        public bool HasAgreements { get; set; }
        public bool IsAgreementRequired { get; set; }
        public bool HasTeams { get; set; }
        public bool IsTeamRequired { get; set; }
    }

    public class TicketGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Ticket
    {
        public string Id { get; set; }
        public string DisplayId { get; set; }
        public string Title { get; set; }
        public string ContactName { get; set; }
        public string OwnerName { get; set; }
        public string CreatedAt { get; set; }
    }

    public class TicketStatus
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class TicketType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class TicketAgreement
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class TicketTeam
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Times are kept as strings, with no parsing or validation here.
    /// </summary>
    public class TimeEntry
    {
        public string Id { get; set; }
        public string TicketId { get; set; }
        public string TimeStart { get; set; }
        public string TimeEnd { get; set; }
        public string Notes { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// TotalCount is its own field and is not computed from the Tickets list.
    /// </summary>
    public class TicketsPaginationResponse
    {
        public List<Ticket> Tickets { get; set; }
        public int TotalCount { get; set; }
    }

    public class ApprovalRequestResult
    {
        public bool AlreadyAuthenticated { get; set; }
    }

    /// <summary>
    /// Settings live as one encrypted JSON string under HKLM\SOFTWARE\ValnoRio, value "Settings".
    /// Each read or write handles the whole object.
    /// </summary>
    public class State
    {

        /// <summary>
        /// Returns the stored interval, or 0 when the value is missing or empty. OverlayStatePolicy
        /// maps any non-positive value to its 900000 ms default.
        /// </summary>
        public static int GetTechnicianModeTimeoutInterval(Func<string, string> DecryptString)
        {
            var rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            var serializedState = rKey.GetValue("Settings")?.ToString();
            // The key is closed right after reading and before decryption, since only the raw
            // string is needed.
            rKey.Close();

            if (serializedState != null && serializedState != "")
            {
                var decryptedString = DecryptString(serializedState);
                var settings = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(decryptedString);

                return settings.TechnicianModeTimeoutInterval;
            }

            return 0;
        }

        /// <summary>
        /// Same read path as the interval getter, returning false when nothing is stored.
        /// </summary>
        public static bool GetShowTicketsForAllCompanies(Func<string, string> DecryptString)
        {
            var rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            var serializedState = rKey.GetValue("Settings")?.ToString();
            rKey.Close();

            if (serializedState != null && serializedState != "")
            {
                var decryptedString = DecryptString(serializedState);
                var settings = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(decryptedString);

                return settings.ShowTicketsForAllCompanies;
            }

            return false;
        }

        public static void SetShowTicketsForAllCompanies(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            // Opened writable because the value is rewritten below. The key stays open through
            // encryption and is closed after writing in both branches.
            var rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            var serializedState = rKey.GetValue("Settings")?.ToString();

            // Read-modify-write: the existing blob is decrypted and deserialized, so only this
            // flag changes and every other setting is written back as it was.
            if (serializedState != null && serializedState != "")
            {
                var decryptedString = DecryptString(serializedState);
                var settings = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(decryptedString);
                settings.ShowTicketsForAllCompanies = value;

                var serialized = JsonConvert.SerializeObject(settings);
                var encryptedString = EncryptString(serialized);

                rKey.SetValue("Settings", encryptedString);
                rKey.Close();
            }
            else
            {
                // With nothing stored, a new Settings object is written with just this flag set;
                // its other fields hold whatever the type initializes them to.
                var settings = new QuaroMex.Lib.State.Settings { ShowTicketsForAllCompanies = value };
                var serialized = JsonConvert.SerializeObject(settings);
                var encryptedString = EncryptString(serialized);

                rKey.SetValue("Settings", encryptedString);
                rKey.Close();
            }
        }

    }
}
