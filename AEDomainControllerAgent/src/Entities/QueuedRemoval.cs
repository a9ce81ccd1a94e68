/*
 * One removal-queue entry: a username and the time it was queued, in Unix milliseconds.
 */
namespace AEDomainControllerAgent.Entities
{
	public class QueuedRemoval
	{
		public string Username { get; set; }
		public long QueuedAtUnixMs { get; set; }
	}
}
