/*
 * Adds the client name and version headers, plus optional authorization and accept values, to a
 * WebClient or an HttpRequestMessage and returns the same object for chaining. Only the WebClient
 * overload sets a content type and UTF-8 string encoding.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace QuaroMex.Lib
{
    public static class WebClientExtensions
    {
        public const string Json = "application/json";
        public const string JsonUtf8 = "application/json; charset=utf-8";

        private const string ClientNameHeader = "x-client-name";
        private const string ClientVersionHeader = "x-client-version";
        private const string ClientName = "windows-agent";
        private static readonly string ClientVersion
            = typeof(WebClientExtensions).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Builds a vendor media type; for example version 2 gives
        /// "application/vnd.valnorio.v2+json".
        /// </summary>
        public static string VersionedJson(int version)
            => $"application/vnd.valnorio.v{version}+json";

        public static WebClient AddCommonHeaders(
            this WebClient client,
            string authorizationToken = null,
            string contentType = null,
            string accept = null,
            int acceptVersion = 0)
        {
            // WebHeaderCollection.Add appends to an existing value, so calling this twice on one
            // client repeats the client name and version.
            client.Headers.Add(ClientNameHeader, ClientName);
            client.Headers.Add(ClientVersionHeader, ClientVersion);

            // This encoding governs how methods such as UploadString and DownloadString encode and
            // decode text.
            client.Encoding = Encoding.UTF8;

            if (authorizationToken != null)
            {
                client.Headers.Add(
                    HttpRequestHeader.Authorization,
                    authorizationToken);
            }

            if (contentType != null)
            {
                client.Headers.Add(
                    HttpRequestHeader.ContentType,
                    contentType);
            }

            if (accept != null)
            {
                client.Headers.Add(
                    HttpRequestHeader.Accept,
                    accept);
            }

            // When both accept and acceptVersion are given, both values are added, so Accept
            // carries both application/json and application/vnd.valnorio.v2+json. An acceptVersion
            // of 0 or less adds nothing.
            if (acceptVersion > 0)
            {
                client.Headers.Add(
                    HttpRequestHeader.Accept,
                    VersionedJson(acceptVersion));
            }

            return client;
        }

        public static HttpRequestMessage AddCommonHeaders(
            this HttpRequestMessage request,
            string authorizationToken = null,
            string accept = null,
            int acceptVersion = 0)
        {
            request.Headers.Add(ClientNameHeader, ClientName);
            request.Headers.Add(ClientVersionHeader, ClientVersion);

            // HttpRequestHeaders.Add parses each value and throws FormatException on one it can't
            // parse.
            if (authorizationToken != null)
                request.Headers.Add("Authorization", authorizationToken);

            if (accept != null)
                request.Headers.Add("Accept", accept);

            if (acceptVersion > 0)
                request.Headers.Add("Accept", VersionedJson(acceptVersion));

            return request;
        }
    }
}
