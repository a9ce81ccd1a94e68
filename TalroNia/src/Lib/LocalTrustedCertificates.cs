/*
 * Reads every certificate in the local machine's Root store into LocalTrustedCertificate records,
 * checking each one with an X509 chain build. It then splits such lists by IsValid, or by
 * thumbprint match against RootCertificate entries. GetAll produces the local list that the other
 * methods filter, and each filter returns a new list without changing its inputs. Thumbprints
 * match only by exact, case-sensitive string equality.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace TalroNia.Lib
{
    public class LocalTrustedCertificates
    {
        public static List<LocalTrustedCertificate> GetAll()
        {
            List<LocalTrustedCertificate> localCerts = new List<LocalTrustedCertificate>();

            X509Store rootStoreCerts = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                rootStoreCerts.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 storeCert in rootStoreCerts.Certificates)
                {
                    LocalTrustedCertificate localTrustedCert = new LocalTrustedCertificate();

                    // build X509 chain
                    X509Chain chain = new X509Chain();
                    bool isValid = false;

                    // Any exception from the chain build is swallowed, so isValid stays false and
                    // no error fields are set.
                    try
                    {
                        isValid = chain.Build(storeCert);

                        if (!isValid)
                        {
                            // Each status overwrites the previous one, so the record keeps only
                            // the last status the chain reports.
                            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                            {
                                localTrustedCert.VerificationErrorType = string.Format("{0}", chainStatus.Status);
                                localTrustedCert.VerificationErrorMessage = chainStatus.StatusInformation?.TrimEnd();
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    localTrustedCert.Subject = storeCert.Subject;
                    localTrustedCert.Issuer = storeCert.Issuer;
                    localTrustedCert.SerialNumber = storeCert.SerialNumber;
                    localTrustedCert.Thumbprint = storeCert.GetCertHashString();

                    // These strings are in local time and the current culture. Parsing them and
                    // converting to UTC gives UTC text in the current culture's format.
                    localTrustedCert.ValidFrom = System.DateTime.Parse(storeCert.GetEffectiveDateString()).ToUniversalTime().ToString();
                    localTrustedCert.ValidTo = System.DateTime.Parse(storeCert.GetExpirationDateString()).ToUniversalTime().ToString();

                    localTrustedCert.SignatureAlgorithm = storeCert.SignatureAlgorithm.FriendlyName;
                    // This is the size in bytes of the encoded certificate.
                    localTrustedCert.RawDataLength = storeCert.RawData.Length;

                    // Verification that certificate is self-signed
                    localTrustedCert.IsSelfSigned = storeCert.SubjectName.RawData.SequenceEqual(storeCert.IssuerName.RawData);

                    localTrustedCert.IsValid = isValid;

                    localCerts.Add(localTrustedCert);
                }
            }
            finally
            {
                // Runs even when reading a certificate throws, so the store is always closed.
                rootStoreCerts.Close();
            }

            return localCerts;
        }

        public static List<LocalTrustedCertificate> GetAllValid(List<LocalTrustedCertificate> certs)
        {
            return certs.FindAll(i => i.IsValid == true);
        }

        public static List<LocalTrustedCertificate> GetAllInvalid(List<LocalTrustedCertificate> certs)
        {
            return certs.FindAll(i => i.IsValid == false);
        }

        public static List<LocalTrustedCertificate> GetAllUnknown(List<RootCertificate> rootCertificates, List<LocalTrustedCertificate> localCertificates)
        {
            List<LocalTrustedCertificate> unknownTrustedCertificates = new List<LocalTrustedCertificate>();

            // An empty root list yields no unknowns, rather than marking every local certificate
            // unknown.
            if (rootCertificates.Count == 0)
            {
                return unknownTrustedCertificates;
            }

            foreach (var localCertificate in localCertificates)
            {
                bool isPresentInRootList = false;

                // The loop does not stop at the first match; a match anywhere marks the
                // certificate as known.
                foreach (RootCertificate rootCertificate in rootCertificates)
                {
                    if (localCertificate.Thumbprint == rootCertificate.Thumbprint)
                    {
                        isPresentInRootList = true;
                    }
                }

                if (isPresentInRootList == false)
                {
                    unknownTrustedCertificates.Add(localCertificate);
                }
            }

            return unknownTrustedCertificates;
        }

        /// <summary>
        /// Returns local certificates whose thumbprint appears in rootCertificates, whatever those
        /// entries' Allowed flag says.
        /// </summary>
        public static List<LocalTrustedCertificate> GetAllDisallowed(List<RootCertificate> rootCertificates, List<LocalTrustedCertificate> localCertificates)
        {
            List<LocalTrustedCertificate> disallowedTrustedCertificates = new List<LocalTrustedCertificate>();

            foreach (var localCertificate in localCertificates)
            {
                // Duplicate thumbprints in rootCertificates add the same local certificate once
                // per match.
                foreach (RootCertificate rootCertificate in rootCertificates)
                {
                    if (localCertificate.Thumbprint == rootCertificate.Thumbprint)
                    {
                        disallowedTrustedCertificates.Add(localCertificate);
                    }
                }
            }

            return disallowedTrustedCertificates;
        }
    }
}
