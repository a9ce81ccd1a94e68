/*
 * Downloads the server's root certificate list as JSON and maps each RootCertificateDTO to a
 * RootCertificate. It also filters that list by the Allowed flag, or by whether a local
 * certificate has the same thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroMex.Lib;
using Newtonsoft.Json;

namespace TalroNia.Lib
{
    public class RootCertificates
    {
        public static async Task<List<RootCertificate>> GetAll(string url, string authToken)
        {
            System.Net.WebClient client = new System.Net.WebClient();
            client.AddCommonHeaders(authToken);

            // The whole response is downloaded as one string before it is deserialized. A failed
            // request or malformed JSON throws to the caller.
            List<RootCertificateDTO> serverCerts = JsonConvert.DeserializeObject<List<RootCertificateDTO>>(await client.DownloadStringTaskAsync(url));
            List<RootCertificate> certs = new List<RootCertificate>();

            serverCerts.ForEach((RootCertificateDTO dto) =>
            {
                RootCertificate cert = new RootCertificate
                {
                    Id = dto.Id,
                    Allowed = dto.Allowed,
                    Thumbprint = dto.Thumbprint
                };
                certs.Add(cert);
            });

            return certs;
        }

        public static List<RootCertificate> GetAllAllowed(List<RootCertificate> certs)
        {
            return certs.FindAll(i => i.Allowed == true);
        }

        public static List<RootCertificate> GetAllDisallowed(List<RootCertificate> certs)
        {
            return certs.FindAll(i => i.Allowed == false);
        }

        /// <summary>
        /// Returns server entries that have no local certificate with the same thumbprint, the
        /// reverse of LocalTrustedCertificates.GetAllUnknown. Unlike that method, it gives an empty
        /// root list no special case.
        /// </summary>
        public static List<RootCertificate> GetAllNotPresent(List<RootCertificate> rootCertificates, List<LocalTrustedCertificate> localCertificates)
        {
            List<RootCertificate> notPresentRootCertificates = new List<RootCertificate>();

            foreach(var rootCertificate in rootCertificates)
            {
                bool isPresentInLocalCertificates = false;

                // Scans every local certificate without stopping at the first match.
                foreach(LocalTrustedCertificate localCertificate in localCertificates)
                {
                    if (localCertificate.Thumbprint == rootCertificate.Thumbprint)
                    {
                        isPresentInLocalCertificates = true;
                    }
                }

                if(isPresentInLocalCertificates == false)
                {
                    notPresentRootCertificates.Add(rootCertificate);
                }
            }

            return notPresentRootCertificates;
        }
    }

    /// <summary>
    /// Shape of one server entry; JsonProperty maps the lower-case JSON keys to these properties.
    /// </summary>
    public class RootCertificateDTO
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("thumbprint")]
        public string Thumbprint { get; set; }
    }
}
