namespace QuaroMex.Entities
{
    public enum APP_APPROVAL_STATE : int
    {
        Pending = 0,
        Approved = 1,
        /// <summary>
        /// No member has value 2; stored or exchanged integers rely on these exact numbers.
        /// </summary>
        Denied = 3
    }
}
