/*
 * Describes an application file: path and name, version-resource text, size, signing and publisher
 * state, an icon as both a string and an Image, file hashes and an auto-launch flag. The App
 * constructor trims most text fields, while AppFileHashes holds the MD5 and SHA256 strings and
 * tolerates null ones.
 */
using System.Drawing;

namespace QuaroMex.Entities
{
    public struct App
    {
        public string filePath;
        public string fileName;
        public string originalFileName;
        public string fileVersion;
        public string productName;
        public string productVersion;
        public string productCompany;
        public string fileDescription;
        public string icon;
        public string classId;
        public string uacTitle;
        /// <summary>
        /// The constructor still fills this field beside fileHashes, so callers can read either
        /// one.
        /// </summary>
        [System.Obsolete("Use \"FileHashes\" instead")]
        public string fileHash;
        public long fileSize;
        public bool isPublisherCertVerified;
        public bool isSigned;
        public Image iconImage;
        public PublisherCertInfo publisherCertInfo;
        public AppFileHashes fileHashes;
        public bool attemptAutoLaunch;

        public App(
            string filePath,
            string fileName,
            string originalFileName,
            string fileVersion,
            long fileSize,
            string productName,
            string productVersion,
            string productCompany,
            string fileDescription,
            string fileHash,
            AppFileHashes fileHashes,
            string classId,
            string uacTitle,
            bool isPublisherCertVerified,
            bool isSigned,
            string icon,
            Image iconImage,
            PublisherCertInfo publisherCertInfo,
            bool attemptAutoLaunch
        )
        {
            // Trim() is called on nine string arguments without a null check, so passing null for
            // any of them throws NullReferenceException.
            this.filePath = filePath.Trim();
            this.fileName = fileName.Trim();
            this.originalFileName = originalFileName.Trim();
            this.fileVersion = fileVersion.Trim();
            this.fileSize = fileSize;
            this.productName = productName.Trim();
            this.productVersion = productVersion.Trim();
            this.productCompany = productCompany.Trim();
            this.fileDescription = fileDescription.Trim();
            this.fileHash = fileHash.Trim();
            this.fileHashes = fileHashes;
            // icon, classId and uacTitle are stored as given, so surrounding spaces and null
            // values survive.
            this.icon = icon;
            this.iconImage = iconImage;
            this.classId = classId;
            this.uacTitle = uacTitle;
            this.isPublisherCertVerified = isPublisherCertVerified;
            this.isSigned = isSigned;
            this.publisherCertInfo = publisherCertInfo;
            this.attemptAutoLaunch = attemptAutoLaunch;
        }

        public override string ToString()
        {
            // fileHashes?.SHA256 lets a null fileHashes print as empty instead of throwing.
            return $"App: {uacTitle} - {fileName} - {filePath} - {fileHashes?.SHA256} - {classId}";
        }
    }

    
    public class AppFileHashes
    {
        public string MD5;
        public string SHA256;

        public AppFileHashes(string _md5, string _sha256)
        {
            // The null-conditional trim keeps a null hash null rather than throwing, while " ab "
            // becomes "ab".
            MD5 = _md5?.Trim();
            SHA256 = _sha256?.Trim();
        }
    }
}
