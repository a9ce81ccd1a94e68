namespace QuaroMex.Entities
{
    /// <summary>
    /// Backed by a byte, so every value must stay within 0 to 255.
    /// </summary>
    public enum UacElevationResult : byte
    {
        Indeterminate = 0,
        Unavailable = 1,
        Rejected = 2,
        Handoff = 3,
        Failed = 4,
        Canceled = 5,
    }
}
