/*
 * Holds a snapshot of one process as a mutable value: its ids, session, name, path,
 * version-resource strings, a hash string and a creation time. The constructor copies each
 * argument unchanged, with no trimming or null checks, so a default instance leaves every string
 * null.
 */
using System;

namespace QuaroMex.Entities
{
    public struct AEProcess
    {
        public uint processId;
        public uint parentProcessId;
        public uint sessionId;
        public string processName;
        public string filePath;
        public string originalFileName;
        public string product;
        public string productVersion;
        public string fileDescription;
        public string fileHash;
        public DateTime createdAt;

        public AEProcess(
            uint processId,
            uint parentProcessId,
            uint sessionId,
            string processName,
            string filePath,
            string originalFileName,
            string product,
            string productVersion,
            string fileDescription,
            string fileHash,
            DateTime createdAt)
        {
            this.processId = processId;
            this.parentProcessId = parentProcessId;
            this.sessionId = sessionId;
            this.processName = processName;
            this.filePath = filePath;
            this.originalFileName = originalFileName;
            this.product = product;
            this.productVersion = productVersion;
            this.fileDescription = fileDescription;
            this.fileHash = fileHash;
            this.createdAt = createdAt;
        }

        /// <summary>
        /// Prints only the two ids, the name and the path. Session, version fields, hash and
        /// creation time are left out, so two differing instances can print alike.
        /// </summary>
        public override string ToString()
        {
            return $"App: {this.processId}, {this.parentProcessId}, {this.processName}, {this.filePath}";
        }
    }
}
