namespace FenvoTo.Adapters.AgentUpdateRequests
{
	/// <summary>
	/// Where agent update requests are created and their status is reported. Create remembers the
	/// request, so UpdateStatus reports on the one created last.
	/// </summary>
	interface IStore
	{
		Lib.AgentUpdateRequests.Entity Create(string agentUpdateId, string currentVersion);

		void UpdateStatus(Lib.AgentUpdateRequests.Status status, string errorMessage = null);
	}
}
