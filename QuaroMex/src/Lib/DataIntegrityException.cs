using System;

namespace ValnoRio.Util
{
    /// <summary>
    /// Thrown when data is saved over a newer version than the one it was read from.
    /// </summary>
    public class DataIntegrityException : Exception
    {
        public DataIntegrityException(string message) : base(message)
        {
        }
    }
}

namespace ValnoRio.Util.Sandboxing
{
}
