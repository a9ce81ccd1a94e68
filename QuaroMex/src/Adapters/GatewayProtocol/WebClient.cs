using QuaroMex.Lib;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.GatewayProtocol
{
    /// <summary>
    /// HTTP transport handed to the REST gateways as delegates. Every method takes the raw
    /// authorization token first, then the URL, then any version, query or body, and returns the
    /// response body. Each call builds its own System.Net.WebClient, because AddCommonHeaders may
    /// be called only once per client. A 4xx/5xx answer or a failed connection surfaces as the
    /// WebException the client throws; nothing here catches it.
    /// </summary>
    public class WebClient
    {
        /// <summary>
        /// Version 0 adds no versioned Accept value, only application/json.
        /// </summary>
        static System.Net.WebClient Create(string token, int version, bool withBody)
        {
            var client = new System.Net.WebClient();
            client.AddCommonHeaders(token, withBody ? WebClientExtensions.JsonUtf8 : null, WebClientExtensions.Json, version);
            return client;
        }

        public string Get(string token, string url)
        {
            return Get(token, url, 0, null);
        }

        public string Get(string token, string url, NameValueCollection query)
        {
            return Get(token, url, 0, query);
        }

        public string Get(string token, string url, int version)
        {
            return Get(token, url, version, null);
        }

        public string Get(string token, string url, int version, NameValueCollection query)
        {
            using (var client = Create(token, version, false)) {
                if (query != null)
                    client.QueryString = query;
                return client.DownloadString(url);
            }
        }

        public Task<string> GetAsync(string token, string url)
        {
            return GetAsync(token, url, 0, null);
        }

        public Task<string> GetAsync(string token, string url, NameValueCollection query)
        {
            return GetAsync(token, url, 0, query);
        }

        public async Task<string> GetAsync(string token, string url, int version, NameValueCollection query)
        {
            using (var client = Create(token, version, false)) {
                if (query != null)
                    client.QueryString = query;
                return await client.DownloadStringTaskAsync(url);
            }
        }

        /// <summary>
        /// POSTs an empty body.
        /// </summary>
        public string Send(string token, string url)
        {
            return Send(token, url, 0, "");
        }

        public string Send(string token, string url, string body)
        {
            return Send(token, url, 0, body);
        }

        public string Send(string token, string url, int version)
        {
            return Send(token, url, version, "");
        }

        public string Send(string token, string url, int version, string json)
        {
            using (var client = Create(token, version, true)) {
                return client.UploadString(url, "POST", json ?? "");
            }
        }

        public async Task Patch(string token, string url, string body)
        {
            using (var client = Create(token, 0, true)) {
                await client.UploadStringTaskAsync(url, "PATCH", body ?? "");
            }
        }
    }
}
