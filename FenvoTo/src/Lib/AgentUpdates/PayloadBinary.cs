/*
 * Records the file that the downloaded payload was saved to.
 */
using System.IO;

namespace FenvoTo.Lib.AgentUpdates
{
	class PayloadBinary
	{
		public FileInfo File;
	}
}
