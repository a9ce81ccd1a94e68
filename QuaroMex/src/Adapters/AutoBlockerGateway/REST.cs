/*
 * Adapts the auto-blocker web API to the IPort contract by fetching the process names to watch,
 * fetching the blocking rules and posting event data. Every call first asks the injected token
 * function for a token and hands it, with the URL, to one of the injected transport delegates, so
 * the class holds no HTTP logic of its own. JSON responses are read through the nested DTO classes
 * with Newtonsoft.Json and then returned as plain lists.
 */
using QuaroMex.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace QuaroMex.Adapters.AutoBlockerGateway
{
    public class REST : IPort
    {
        /// <summary>
        /// Invoked once per request, so each outgoing call carries whatever token the host returns
        /// at that moment rather than a cached one.
        /// </summary>
        Func<string> GetAuthorizationToken;
        /// <summary>
        /// Used only by GetRules, which passes the endpoint's resource URL and its integer version
        /// alongside the token.
        /// </summary>
        Func<string, string, int, string> GETFromEndpoint;
        Func<string, string, string> GET;
        Func<string, string, string, string> POST;

        public REST(
            Func<string> _getAuthorizationToken, 
            Func<string, string, int, string> _getFromEndpoint,
            Func<string, string, string> _get,
            Func<string, string, string, string> _post = null)
        {
            GetAuthorizationToken = _getAuthorizationToken;
            GETFromEndpoint = _getFromEndpoint;
            GET = _get;
            // POST defaults to null in the constructor, so SendEvent can only work when the host
            // passes a POST delegate.
            POST = _post;
        }

        /// <summary>
        /// Gets all the processes to monitor for AutoBlocking purpose from the API
        /// </summary>
        /// <param name="endpointUrl"></param>
        /// <returns></returns>
        public List<string> GetAutoBlockerProcessesToMonitor(string endpointUrl)
        {
            var jsonString = GET(GetAuthorizationToken(), endpointUrl);

            ProcessesToMonitorDTO dto = JsonConvert.DeserializeObject<ProcessesToMonitorDTO>(jsonString);

            List<string> result = new List<string>();
            // Keeps only each entry's fileName, in response order; e.g. two entries for two
            // executables become a two-item list of those file names.
            foreach (var processToMonitorDTO in dto.ProcessesToMonitor)
            {
                result.Add(processToMonitorDTO.FileName);
            }
            return result;
        }

        
        /// <summary>
        /// Gets the AutoBlockerRules
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public List<AutoBlockerRule> GetRules(Endpoint endpoint)
        {
            var jsonString = GETFromEndpoint(GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version);

            var dto = JsonConvert.DeserializeObject<AutoBlockerRulesDTO>(jsonString);
            
            // The deserialized rule list is returned as it came from the response, with no
            // filtering or reordering.
            return dto.AutoBlockerRules;
        }


        /// <summary>
        /// Tells the webservice that an event occured. The webservice will decide what 
        /// to do with it.
        /// </summary>
        /// <param name="endpointUrl"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SendEvent(string endpointUrl, string data)
        {
            // The raw response body is returned unparsed, leaving its meaning to the caller.
            return POST(GetAuthorizationToken(), endpointUrl, data);
        }
        

        class AutoBlockerRulesDTO
        {
            [JsonProperty("autoBlockerRules")]
            public List<AutoBlockerRule> AutoBlockerRules { get; set; }
        }

        class ProcessesToMonitorDTO
        {
            [JsonProperty("processesToMonitor")]
            public List<ProcessToMonitorDTO> ProcessesToMonitor { get; set; }
        }

        public class ProcessToMonitorDTO
        {
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }
    }
}
