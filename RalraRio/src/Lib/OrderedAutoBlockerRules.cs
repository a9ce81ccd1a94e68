/*
 * Sorts a list of auto-blocker rules into a fixed order and hands it back through GetRules. The
 * constructor orders rules by execution level, then breaks ties by how many identification
 * criteria each rule sets. Those criteria are counted with reflection over the process and
 * parent-process info: first on the File objects, then on their FileHash objects, then on the info
 * objects themselves plus publisher RDN pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaroMex.Entities;

namespace RalraRio.Lib
{
    internal class OrderedAutoBlockerRules
    {
        /// <summary>
        /// Starts empty, so a null input list yields an empty, non-null result from GetRules.
        /// </summary>
        private List<QuaroMex.Entities.AutoBlockerRule> _orderedAutoBlockerRules = new List<QuaroMex.Entities.AutoBlockerRule>();

        internal OrderedAutoBlockerRules(List<QuaroMex.Entities.AutoBlockerRule> rules)
        {
            if (rules != null)
            {
                // Lower level values sort first; within one level, a rule with 2 File criteria
                // precedes one with 1. The last key compares ActionAsString descending with the
                // default string comparer, and the stable LINQ sort keeps input order for full
                // ties. Each rule needs non-null ProcessInfo and ParentProcessInfo, since only the
                // objects below them are null-checked.
                _orderedAutoBlockerRules = rules
                .OrderBy(rule => QuaroMex.Entities.AutoBlockerRuleExecutionLevel.Parse(rule.Level).GetValue())
                .ThenByDescending(rule => GetCountOfIndentificationCriteriaInFileRule(rule))
                .ThenByDescending(rule => GetCountOfIndentificationCriteriaInFileInHashesRule(rule))
                .ThenByDescending(rule => GetCountOfIndentificationCriteriaInRule(rule))
                .ThenByDescending(rule => rule.ActionAsString)
                .ToList();
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by a caller alter what later calls see.
        /// </summary>
        internal List<QuaroMex.Entities.AutoBlockerRule> GetRules()
        {
            return _orderedAutoBlockerRules;
        }

        /// <summary>
        /// Counts public string properties with a non-null, non-empty value on the process File and
        /// the parent File; whitespace counts as set. Example: a process File with two such values
        /// and a parent File with one gives 3.
        /// </summary>
        private static Int32 GetCountOfIndentificationCriteriaInFileRule(QuaroMex.Entities.AutoBlockerRule rule)
        {
            var countInProcessInfoFile = 0;
            if (rule.ProcessInfo.File != null)
            {
                countInProcessInfoFile = rule.ProcessInfo.File.GetType().GetProperties()
                    .Where(pi => pi.PropertyType == typeof(string))
                    .Select(pi => (string)pi.GetValue(rule.ProcessInfo.File))
                    .Where(value => !String.IsNullOrEmpty(value))
                    .Count();
            }

            var countInParentProcessInfoFile = 0;
            if (rule.ParentProcessInfo.File != null)
            {
                countInParentProcessInfoFile = rule.ParentProcessInfo.File.GetType().GetProperties()
                    .Where(pi => pi.PropertyType == typeof(string))
                    .Select(pi => (string)pi.GetValue(rule.ParentProcessInfo.File))
                    .Where(value => !String.IsNullOrEmpty(value))
                    .Count();
            }

            return countInProcessInfoFile + countInParentProcessInfoFile;
        }

        private static Int32 GetCountOfIndentificationCriteriaInFileInHashesRule(QuaroMex.Entities.AutoBlockerRule rule)
        {
            var countInProcessInfoFileInHashes = 0;
            // Only string properties of FileHash are counted, so each hash value set adds one; a
            // null File or FileHash adds zero.
            if (rule.ProcessInfo.File != null && rule.ProcessInfo.File.FileHash != null)
            {
                countInProcessInfoFileInHashes = rule.ProcessInfo.File.FileHash.GetType().GetProperties()
                    .Where(pi => pi.PropertyType == typeof(string))
                    .Select(pi => (string)pi.GetValue(rule.ProcessInfo.File.FileHash))
                    .Where(value => !String.IsNullOrEmpty(value))
                    .Count();
            }

            var countInParentProcessInfoFileInHashes = 0;
            if (rule.ParentProcessInfo.File != null && rule.ParentProcessInfo.File.FileHash != null)
            {
                countInParentProcessInfoFileInHashes = rule.ParentProcessInfo.File.FileHash.GetType().GetProperties()
                    .Where(pi => pi.PropertyType == typeof(string))
                    .Select(pi => (string)pi.GetValue(rule.ParentProcessInfo.File.FileHash))
                    .Where(value => !String.IsNullOrEmpty(value))
                    .Count();
            }

            return countInProcessInfoFileInHashes + countInParentProcessInfoFileInHashes;
        }

        /// <summary>
        /// Counts set string properties directly on ProcessInfo and ParentProcessInfo; nested
        /// objects such as File and Publisher are not strings and are skipped here, so their
        /// criteria come from the other counters and the RDN pair counts below.
        /// </summary>
        private static Int32 GetCountOfIndentificationCriteriaInRule(QuaroMex.Entities.AutoBlockerRule rule)
        {
            var countInProcessInfo = rule.ProcessInfo.GetType().GetProperties()
                .Where(pi => pi.PropertyType == typeof(string))
                .Select(pi => (string)pi.GetValue(rule.ProcessInfo))
                .Where(value => !String.IsNullOrEmpty(value))
                .Count();
            if (rule.ProcessInfo.Publisher != null && rule.ProcessInfo.Publisher.SelectedSubjectRDNPairs != null)
            {
                countInProcessInfo += rule.ProcessInfo.Publisher.SelectedSubjectRDNPairs.Count();
            }

            var countInParentProcessInfo = rule.ParentProcessInfo.GetType().GetProperties()
                .Where(pi => pi.PropertyType == typeof(string))
                .Select(pi => (string)pi.GetValue(rule.ParentProcessInfo))
                .Where(value => !String.IsNullOrEmpty(value))
                .Count();
            if (rule.ParentProcessInfo.Publisher != null && rule.ParentProcessInfo.Publisher.SelectedSubjectRDNPairs != null)
            {
                countInParentProcessInfo += rule.ParentProcessInfo.Publisher.SelectedSubjectRDNPairs.Count();
            }
            // Adds one for a non-null parent publisher thumbprint, even an empty one; the
            // process's own thumbprint is not counted here.
            if (rule.ParentProcessInfo.Publisher?.Thumbprint != null)
            {
                countInParentProcessInfo += 1;
            }

            return countInProcessInfo + countInParentProcessInfo;
        }
    }
}
