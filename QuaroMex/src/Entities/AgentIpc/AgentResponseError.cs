namespace QuaroMex.Entities.AgentIpc
{
    /// <summary>
    /// Error codes returned by the privileged agent IPC server.
    /// </summary>
    public enum AgentResponseError
    {
        /// <summary>
        /// Zero is OperationFailed, not None, so an unset or default value reads as failure.
        /// </summary>
        OperationFailed = 0,
        None = 1,
        UnsupportedOperation = 2,
        Unauthorized = 3,
        InvalidRequest = 4,
    }
}
