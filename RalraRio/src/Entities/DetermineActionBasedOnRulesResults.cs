/*
 * Holds the outcome of checking auto-blocker rules: the rule that matched, the action to take and
 * the rules found expired, all set once by the constructor and still writable afterward.
 */
using RalraRio.Adapters.FilterDriver;
using QuaroMex.Entities;
using System.Collections.Generic;

namespace RalraRio.Entities
{
    public class DetermineActionBasedOnRulesResults
    {
        public AutoBlockerRule RuleThatApplied { get; set; }
        public ActionToBeTaken ActionToBeTaken { get; set; }
        public List<AutoBlockerRule> RulesThatHaveExpired { get; set; }

        /// <summary>
        /// Stores each argument as given, with no null checks or list copy.
        /// </summary>
        public DetermineActionBasedOnRulesResults(AutoBlockerRule rule, ActionToBeTaken actionToBeTaken, List<AutoBlockerRule> rulesThatHaveExpired)
        {
            RuleThatApplied = rule;
            ActionToBeTaken = actionToBeTaken;
            RulesThatHaveExpired = rulesThatHaveExpired;
        }
    }
}
