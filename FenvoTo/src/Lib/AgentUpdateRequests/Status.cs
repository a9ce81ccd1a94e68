namespace FenvoTo.Lib.AgentUpdateRequests
{
	/// <summary>
	/// The states an agent update request is reported in.
	/// </summary>
	enum Status
	{
		DownloadStarted,
		DownloadFailed,
		VerificationFailed,
		Started,
		Completed,
		Failed
	}
}
