/*
 * One queue group, identified by distinguished name and object GUID, with a creation time used to
 * choose among several.
 */
using System;

namespace AEDomainControllerAgent.Entities
{
	public class RemovalQueueGroup
	{
		public string DistinguishedName { get; set; }
		public Guid ObjectGuid { get; set; }
		public DateTime WhenCreated { get; set; }
	}
}
