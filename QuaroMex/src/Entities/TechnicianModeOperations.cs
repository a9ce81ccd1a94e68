/*
 * Declares the operation names, two time limits and message types for reading, enabling and
 * disabling technician mode. A status pairs Enabled with a session, and a grant adds a session to
 * a change's ChangedBy.
 */
using System;

namespace QuaroMex.Entities
{
    public static class TechnicianModeOperations
    {
        public const string GetStatus = "technician-mode.get-status.v1";
        public const string Enable = "technician-mode.enable.v1";
        public const string Disable = "technician-mode.disable.v1";

        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan EnableTimeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// This class has no members, but a payload of {} still deserializes to a non-null instance,
    /// which passes the dispatcher's null check.
    /// </summary>
    public sealed class TechnicianModeQuery
    {
    }

    public sealed class TechnicianModeStatus
    {
        public bool Enabled { get; set; }
        public TechnicianModeSession Session { get; set; }
    }

    public class TechnicianModeChange
    {
        public string ChangedBy { get; set; }
    }

    public sealed class TechnicianModeGrant : TechnicianModeChange
    {
        public TechnicianModeSession Session { get; set; }
    }
}
