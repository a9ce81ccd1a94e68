namespace QuaroMex.Entities
{
    /// <summary>
    /// Integer-backed; any value other than 0 or 1 matches neither member.
    /// </summary>
    public enum allowed : int
    {
        No = 0,
        Yes = 1
    }
}
