using QuaroMex.Entities;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Hash and Authenticode signature details of an executable file.
    /// </summary>
    public static class AppSecurityInfo
    {
        /// <summary>
        /// The file's MD5 as lowercase hex without separators (the form SHA256 hashes take too).
        /// </summary>
        public static string CheckMD5(string filePath, Action<string> writeLog)
        {
            using (var md5 = MD5.Create())
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                var hash = BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", string.Empty).ToLower();
                writeLog("MD5 of " + filePath + ": " + hash);
                return hash;
            }
        }

        /// <summary>
        /// The signing time recorded in the file's embedded Authenticode signature (in the
        /// signature or its countersignature), or null when the file is unsigned or carries none.
        /// Errors give null too, unless throwOnError is set.
        /// </summary>
        public static DateTime? GetTimestamp(string filePath, bool throwOnError)
        {
            try
            {
                byte[] signature = ReadEmbeddedSignature(filePath);
                if (signature == null)
                    return null;
                var signedCms = new SignedCms();
                signedCms.Decode(signature);
                var signers = signedCms.SignerInfos.Cast<SignerInfo>()
                    .SelectMany(signer => new[] { signer }.Concat(signer.CounterSignerInfos.Cast<SignerInfo>()));
                foreach (var signer in signers)
                    foreach (var attribute in signer.SignedAttributes)
                        foreach (var value in attribute.Values)
                            if (value is Pkcs9SigningTime signingTime)
                                return signingTime.SigningTime;
                return null;
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// The publisher certificate of the file's Authenticode signature. An unsigned file gives
        /// IsSigned false and no certificate details.
        /// </summary>
        public static FileCertificate GetPublisherCertInfo(string filePath, DateTime? signingTime, Action<string> writeLog)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (Exception e)
            {
                writeLog("No publisher certificate for " + filePath + ": " + e.Message);
                return new FileCertificate { IsSigned = false, IsPublisherCertVerified = false };
            }

            var info = new PublisherCertInfo
            {
                Subject = certificate.Subject,
                Issuer = certificate.Issuer,
                SerialNumber = certificate.SerialNumber,
                Thumbprint = certificate.Thumbprint,
                ValidFrom = certificate.NotBefore.ToUniversalTime().ToString("o"),
                ValidTo = certificate.NotAfter.ToUniversalTime().ToString("o"),
                IsSelfSigned = certificate.Subject == certificate.Issuer,
                PublicKey = certificate.GetPublicKeyString(),
                SignatureAlgorithm = certificate.SignatureAlgorithm.FriendlyName,
                RawDataLength = certificate.RawData.Length,
                SubjectRDNPairs = DistinguishedName.Parse(certificate.Subject).ToList(),
                IssuerRDNPairs = DistinguishedName.Parse(certificate.Issuer).ToList(),
                SigningTime = signingTime?.ToUniversalTime().ToString("o")
            };

            using (var chain = new X509Chain())
            {
                // A timestamped signature is checked as of its signing time, so a certificate that
                // has since expired still verifies.
                if (signingTime != null)
                    chain.ChainPolicy.VerificationTime = signingTime.Value;
                info.IsVerified = chain.Build(certificate);
                if (!info.IsVerified)
                {
                    var status = chain.ChainStatus.FirstOrDefault();
                    info.VerificationErrorType = status.Status.ToString();
                    info.VerificationErrorMessage = status.StatusInformation?.Trim();
                }
            }
            writeLog("Publisher of " + filePath + ": " + info.Subject + (info.IsVerified ? " (verified)" : " (not verified)"));
            return new FileCertificate { IsSigned = true, IsPublisherCertVerified = info.IsVerified, PublisherCertInfo = info };
        }

        /// <summary>
        /// The PKCS #7 blob of the PE file's certificate table (the security data directory), or
        /// null when the file has none.
        /// </summary>
        private static byte[] ReadEmbeddedSignature(string filePath)
        {
            using (var reader = new BinaryReader(File.OpenRead(filePath)))
            {
                var stream = reader.BaseStream;
                stream.Position = 0x3C;
                int peHeader = reader.ReadInt32();
                stream.Position = peHeader;
                if (reader.ReadUInt32() != 0x00004550)
                    return null;
                int optionalHeader = peHeader + 4 + 20;
                stream.Position = optionalHeader;
                ushort magic = reader.ReadUInt16();
                // The data directories follow the standard and Windows fields: 96 bytes in PE32,
                // 112 in PE32+. The security directory is the fifth (index 4).
                stream.Position = optionalHeader + (magic == 0x20b ? 112 : 96) + 4 * 8;
                int tableOffset = reader.ReadInt32();
                int tableSize = reader.ReadInt32();
                if (tableOffset == 0 || tableSize < 8)
                    return null;
                stream.Position = tableOffset;
                int length = reader.ReadInt32();
                reader.ReadUInt16(); // revision
                reader.ReadUInt16(); // certificate type
                return reader.ReadBytes(length - 8);
            }
        }
    }
}
