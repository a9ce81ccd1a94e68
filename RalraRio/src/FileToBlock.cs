/*
 * Holds a file's name as a single settable string property.
 */
namespace RalraRio
{
	public class FileToBlock {
		public string FileName { get; set; }
	}
}
