/*
 * Describes the executable behind a UAC prompt: its path and names, version and product details,
 * size, hash, signing and certificate state, icon, class id, prompt title and arguments. All
 * fields are public and writable, and the constructor only copies its arguments.
 */
namespace QuaroMex.Entities
{
    public class UacTrigger
    {
        public string FilePath;
        public string FileName;
        public string OriginalFileName;
        public string FileVersion;
        public long FileSize;
        public string ProductName;
        public string ProductVersion;
        public string ProductCompany;
        public string FileDescription;
        public string FileHash;
        /// <summary>
        /// IsPublisherCertVerified and IsSigned are separate flags set by the caller, and nothing
        /// here ties one to the other.
        /// </summary>
        public bool IsPublisherCertVerified;
        public bool IsSigned;
        public string Icon;
        public string ClassId;
        public string UacTitle;
        public string Arguments;
        public PublisherCertInfo PublisherCertInfo;
        public int Version;

        /// <summary>
        /// Most parameters are adjacent strings, so swapping two of them still compiles and
        /// silently stores values in the wrong fields. Keep the argument order matching this list.
        /// </summary>
        public UacTrigger(string filePath, string fileName, string originalFileName, string fileVersion, long fileSize, 
            string productName, string productVersion, string productCompany, string fileDescription, 
            string fileHash, bool isPublisherCertVerified, bool isSigned, 
            string icon, string classId, string uacTitle, string arguments, 
            PublisherCertInfo publisherCertInfo, int version)
        {
            FilePath = filePath;
            FileName = fileName;
            OriginalFileName = originalFileName;
            FileVersion = fileVersion;
            FileSize = fileSize;
            ProductName = productName;
            ProductVersion = productVersion;
            ProductCompany = productCompany;
            FileDescription = fileDescription;
            FileHash = fileHash;
            IsPublisherCertVerified = isPublisherCertVerified;
            IsSigned = isSigned;
            Icon = icon;
            ClassId = classId;
            UacTitle = uacTitle;
            Arguments = arguments;
            PublisherCertInfo = publisherCertInfo;
            Version = version;
        }
    }
}
