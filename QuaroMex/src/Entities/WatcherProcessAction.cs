namespace QuaroMex.Entities
{
    public enum WatcherProcessAction : int
    {
        Allow = 0,
        /// <summary>
        /// Block is 5, not 1; code comparing raw integers depends on it.
        /// </summary>
        Block = 5
    }
}
