namespace QuaroMex.Entities
{
    /// <summary>
    /// Lifecycle of an approved JIT local Windows logon request.
    /// </summary>
    public enum JitLogonPhase
    {
        /// <summary>
        /// Unavailable is 0, so a default or uninitialized phase reads as Unavailable.
        /// </summary>
        Unavailable = 0,
        Waiting = 1,
        Prepared = 2,
        Failed = 3,
        Submitted = 4
    }

    /// <summary>
    /// Stable IPC payload discriminators for operating-system log-in routes.
    /// The on-wire strings are normative and must not change.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StrictStringEnumConverter))]
    public enum OperatingSystemLogInType
    {
        /// <summary>
        /// The custom converter writes these EnumMember strings on the wire, not the member names.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "local")]
        Local,
        [System.Runtime.Serialization.EnumMember(Value = "domain")]
        Domain
    }
}
