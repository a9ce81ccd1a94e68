/*
 * Models one auto-blocker rule and two value sets used with it. AutoBlockerRule stores its action
 * as the JSON string "allow" or "block" and exposes it as a WatcherProcessAction through a
 * property that converts in both directions. It also carries criteria for the process and its
 * parent, which start as empty objects. AutoBlockerRuleExecutionLevel and AutoBlockerExecutionMode
 * are closed sets of named instances with integer values, created only through their static fields
 * and parsed from strings with a fallback for unknown input.
 */
using Newtonsoft.Json;
using System;

namespace QuaroMex.Entities
{
    public class AutoBlockerRule
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("action")]
        public string ActionAsString { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        /// <summary>
        /// Not serialized itself; ActionAsString is what goes to and from JSON.
        /// </summary>
        [JsonIgnore]
        public WatcherProcessAction Action
        {
            get
            {
                // The comparison is exact and case-sensitive, so "Allow", null or any other string
                // falls through to the exception.
                if (ActionAsString == "allow")
                {
                    return WatcherProcessAction.Allow;
                }
                else if (ActionAsString == "block")
                {
                    return WatcherProcessAction.Block;
                }

                throw new Exception("Action not set");
            }
            set
            {
                // Any other enum value leaves ActionAsString as it was.
                if (value == WatcherProcessAction.Allow)
                {
                    ActionAsString = "allow";
                }
                else if (value == WatcherProcessAction.Block)
                {
                    ActionAsString = "block";
                }
            }
        }

        [JsonProperty("expiration")]
        public DateTime? Expiration { get; set; }

        [JsonProperty("elevationMetadata")]
        public object ElevationMetadata { get; set; }

        /// <summary>
        /// Starts as an empty object, so a rule whose JSON lacks this key still has non-null parent
        /// criteria.
        /// </summary>
        [JsonProperty("parentProcessInfo")]
        public AutoBlockerRuleProcessInfo ParentProcessInfo = new AutoBlockerRuleProcessInfo();

        [JsonProperty("processInfo")]
        public AutoBlockerRuleProcessInfo ProcessInfo = new AutoBlockerRuleProcessInfo();
    }

    public class AutoBlockerRuleExecutionLevel
    {
        private readonly string _name;

        private readonly int _value;

        /// <summary>
        /// Values rise from computer (1) to msp (4), which gives the levels an order through
        /// GetValue.
        /// </summary>
        public static readonly AutoBlockerRuleExecutionLevel Computer = new AutoBlockerRuleExecutionLevel(
            name: "computer",
            value: 1
        );

        public static readonly AutoBlockerRuleExecutionLevel Location = new AutoBlockerRuleExecutionLevel(
            name: "location",
            value: 2
        );

        public static readonly AutoBlockerRuleExecutionLevel Company = new AutoBlockerRuleExecutionLevel(
            name: "company",
            value: 3
        );

        public static readonly AutoBlockerRuleExecutionLevel MSP = new AutoBlockerRuleExecutionLevel(
            name: "msp",
            value: 4
        );

        private AutoBlockerRuleExecutionLevel(string name, int value)
        {
            _name = name;
            _value = value;
        }

        public int GetValue() => _value;

        public override string ToString() => _name;

        /// <summary>
        /// Lowercases before matching, so "Company" gives Company. Null, empty or unknown strings
        /// give Computer instead of failing.
        /// </summary>
        public static AutoBlockerRuleExecutionLevel Parse(string value)
        {
            switch (value?.ToLower())
            {
                case "computer":
                    return Computer;
                case "location":
                    return Location;
                case "company":
                    return Company;
                case "msp":
                    return MSP;
                default:
                    return Computer;
            }
        }
    }

    public class AutoBlockerExecutionMode
    {
        private readonly string _name;

        private readonly int _value;

        /// <summary>
        /// Values run disabled 0, audit 1, live 2.
        /// </summary>
        public static readonly AutoBlockerExecutionMode Disabled = new AutoBlockerExecutionMode(
            name: "disabled",
            value: 0
        );

        public static readonly AutoBlockerExecutionMode Audit = new AutoBlockerExecutionMode(
            name: "audit",
            value: 1
        );

        public static readonly AutoBlockerExecutionMode Live = new AutoBlockerExecutionMode(
            name: "live",
            value: 2
        );

        private AutoBlockerExecutionMode(string name, int value)
        {
            _name = name;
            _value = value;
        }

        public int GetValue() => _value;

        public override string ToString() => _name;

        /// <summary>
        /// Case-insensitive like the level parser. Null or an unrecognized name such as "enforce"
        /// yields Disabled.
        /// </summary>
        public static AutoBlockerExecutionMode Parse(string value)
        {
            switch (value?.ToLower())
            {
                case "disabled":
                    return Disabled;
                case "audit":
                    return Audit;
                case "live":
                    return Live;
                default:
                    return Disabled;
            }
        }
    }
}
