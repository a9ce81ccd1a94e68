using QuaroMex.Entities;
using RalraRio.Adapters.FilterDriver;
using RalraRio.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalraRio.Lib
{
    /// <summary>
    /// The decisions of the process blocker, apart from the driver and the state they act on.
    /// </summary>
    internal static class ProcessBlocker
    {
        /// <summary>
        /// Makes the driver monitor exactly the configured file names; in disabled mode, none.
        /// </summary>
        internal static void ApplyConfiguration(string mode, List<string> fileNamesOfProcessesToMonitor, IPort filterDriver)
        {
            var fileNames = AutoBlockerExecutionMode.Parse(mode) == AutoBlockerExecutionMode.Disabled || fileNamesOfProcessesToMonitor == null
                ? new List<string>()
                : fileNamesOfProcessesToMonitor;

            foreach (var fileName in filterDriver.GetFileNamesBeingMonitor().Except(fileNames).ToList())
            {
                filterDriver.RemoveFileNameToMonitor(fileName);
            }
            foreach (var fileName in fileNames.Except(filterDriver.GetFileNamesBeingMonitor()).ToList())
            {
                filterDriver.AddFileNameToMonitor(fileName);
            }
        }

        /// <summary>
        /// The first rule, in order, whose criteria all match the process and its parent decides;
        /// with none the process is allowed. Expired rules are skipped and returned for pruning.
        /// </summary>
        internal static DetermineActionBasedOnRulesResults DetermineActionBasedOnRules(OrderedAutoBlockerRules orderedAutoBlockerRules, ProcessCreationEvent processCreationEvent, AutoBlockerExecutionMode autoBlockerMode, bool technicianMode)
        {
            var rulesThatHaveExpired = new List<AutoBlockerRule>();
            AutoBlockerRule ruleThatApplied = null;

            foreach (var rule in orderedAutoBlockerRules.GetRules())
            {
                if (rule.Expiration.HasValue && rule.Expiration.Value.ToUniversalTime() < DateTime.UtcNow)
                {
                    rulesThatHaveExpired.Add(rule);
                }
                else if (ruleThatApplied == null
                    && Matches(rule.ProcessInfo, processCreationEvent.ProcessInfo)
                    && Matches(rule.ParentProcessInfo, processCreationEvent.ParentProcessInfo))
                {
                    ruleThatApplied = rule;
                }
            }

            var actionToBeTaken = ruleThatApplied != null && ruleThatApplied.Action == WatcherProcessAction.Block
                ? ActionToBeTaken.Block
                : ActionToBeTaken.Allow;

            return new DetermineActionBasedOnRulesResults(ruleThatApplied, actionToBeTaken, rulesThatHaveExpired);
        }

        /// <summary>
        /// True once a day for each process, parent, outcome and rule, so that many workstations
        /// running the same software do not flood the API with the same event.
        /// </summary>
        internal static bool ShouldEventBeSentToApi(ProcessCreationEvent processCreationEvent, DetermineActionBasedOnRulesResults results, Dictionary<string, DateTime> compositKeysOfEventsThatHaveBeenSent)
        {
            var compositKey = string.Join("|",
                processCreationEvent.ProcessInfo?.File?.FilePath,
                processCreationEvent.ProcessInfo?.File?.FileHash?.SHA256,
                processCreationEvent.ParentProcessInfo?.File?.FilePath,
                results.ActionToBeTaken,
                results.RuleThatApplied?.Id);

            lock (compositKeysOfEventsThatHaveBeenSent)
            {
                if (compositKeysOfEventsThatHaveBeenSent.TryGetValue(compositKey, out var sentAt) && sentAt.Date == DateTime.Today)
                {
                    return false;
                }
                compositKeysOfEventsThatHaveBeenSent[compositKey] = DateTime.Now;
                return true;
            }
        }

        /// <summary>
        /// The criteria are the ones OrderedAutoBlockerRules counts: each one set must match.
        /// </summary>
        private static bool Matches(AutoBlockerRuleProcessInfo criteria, AutoBlockerEventProcessInfo process)
        {
            return criteria == null
                || (Matches(criteria.ProcessName, process?.ProcessName)
                    && Matches(criteria.WindowsUserName, process?.WindowsUserName)
                    && Matches(criteria.File, process?.File)
                    && Matches(criteria.Publisher, process?.PublisherCertInfo));
        }

        private static bool Matches(RuleICFile criteria, AutoBlockerEventFileInfo file)
        {
            return criteria == null
                || (Matches(criteria.FilePath, file?.FilePath)
                    && Matches(criteria.FileName, file?.FileName)
                    && Matches(criteria.OriginalFileName, file?.OriginalFileName)
                    && Matches(criteria.ProductName, file?.ProductName)
                    && Matches(criteria.FileHash?.MD5, file?.FileHash?.MD5)
                    && Matches(criteria.FileHash?.SHA256, file?.FileHash?.SHA256));
        }

        private static bool Matches(RuleICPublisher criteria, PublisherCertInfo publisher)
        {
            if (criteria == null)
            {
                return true;
            }
            if (!Matches(criteria.Thumbprint, publisher?.Thumbprint))
            {
                return false;
            }
            // A canonical match ignores case and surrounding or repeated white space.
            Func<string, string> form = value => criteria.ShouldCanonicalizeMatch
                ? string.Join(" ", (value ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant()
                : value;
            return (criteria.SelectedSubjectRDNPairs ?? new List<RuleICPublisherSubjectRDNPair>()).All(pair =>
                (publisher?.SubjectRDNPairs ?? new List<DistinguishedName.Part>()).Any(part =>
                    part.IsNamed(pair.Name) && part.Index == pair.Index && form(part.Value) == form(pair.Value)));
        }

        private static bool Matches(string criterion, string value)
        {
            return String.IsNullOrEmpty(criterion) || String.Equals(criterion, value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
