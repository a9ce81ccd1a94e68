/*
 * Holds the auto-blocker settings read from JSON: a mode string, the rule list and the process
 * file names to watch, plus one value that is kept out of JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class AutoBlockerConfiguration
    {
        [JsonProperty("mode")]
        public String Mode { get; set; }

        [JsonProperty("rules")]
        public List<AutoBlockerRule> Rules { get; set; }

        [JsonProperty("fileNamesOfProcessesToMonitor")]
        public List<string> FileNamesOfProcessesToMonitor { get; set; }

        [JsonIgnore]
        public string DataIntegrityVerifier { get; set; }
    }
}
