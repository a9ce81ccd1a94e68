using System;
using System.Collections.Generic;
using System.Linq;
using QuaroMex.Entities;
using RalraRio.Adapters.FilterDriver;
using RalraRio.Entities;
using RalraRio.Lib;
using Xunit;

namespace Security.Tests.Blocker
{
    public class BlockerRulesTests
    {
        static AutoBlockerRule Rule(string id, string action, string level, string filePath = null, string sha256 = null, string parentFileName = null)
        {
            var rule = new AutoBlockerRule() { Id = id, ActionAsString = action, Level = level };
            if (filePath != null || sha256 != null)
                rule.ProcessInfo.File = new RuleICFile() { FilePath = filePath, FileHash = sha256 == null ? null : new RuleICFileHash() { SHA256 = sha256 } };
            if (parentFileName != null)
                rule.ParentProcessInfo.File = new RuleICFile() { FileName = parentFileName };
            return rule;
        }

        static ProcessCreationEvent Creation(string filePath, string sha256, string parentFileName, PublisherCertInfo publisher = null)
        {
            return new ProcessCreationEvent()
            {
                ProcessInfo = new AutoBlockerEventProcessInfo() { PublisherCertInfo = publisher, File = new AutoBlockerEventFileInfo() { FilePath = filePath, FileHash = new RuleICFileHash() { SHA256 = sha256 } } },
                ParentProcessInfo = new AutoBlockerEventProcessInfo() { File = new AutoBlockerEventFileInfo() { FileName = parentFileName, FileHash = new RuleICFileHash() } }
            };
        }

        static DetermineActionBasedOnRulesResults Decide(ProcessCreationEvent creation, params AutoBlockerRule[] rules)
        {
            return ProcessBlocker.DetermineActionBasedOnRules(new OrderedAutoBlockerRules(rules.ToList()), creation, AutoBlockerExecutionMode.Live, false);
        }

        [Fact]
        public void Rules_are_ordered_by_level_then_by_how_many_criteria_they_set()
        {
            var rules = new List<AutoBlockerRule>()
            {
                Rule("msp", "block", "msp", filePath: @"C:\a.exe", sha256: "aa", parentFileName: "p.exe"),
                Rule("computer-1", "block", "computer", filePath: @"C:\a.exe"),
                Rule("company", "allow", "company"),
                Rule("computer-2", "allow", "computer", filePath: @"C:\a.exe", parentFileName: "p.exe"),
                Rule("location", "block", "location", sha256: "aa"),
            };

            var ordered = new OrderedAutoBlockerRules(rules).GetRules().Select(r => r.Id);

            Assert.Equal(new[] { "computer-2", "computer-1", "location", "company", "msp" }, ordered);
        }

        [Fact]
        public void The_first_matching_rule_decides_and_no_rule_allows()
        {
            var creation = Creation(@"C:\Tools\Tool.exe", "ABC123", "explorer.exe");

            // Block by path, case-insensitively, as Windows paths are.
            var blocked = Decide(creation, Rule("b", "block", "company", filePath: @"c:\tools\tool.exe"));
            Assert.Equal(ActionToBeTaken.Block, blocked.ActionToBeTaken);
            Assert.Equal("b", blocked.RuleThatApplied.Id);

            // A computer-level allow comes before a company-level block of the same file.
            var allowed = Decide(creation, Rule("b", "block", "company", sha256: "abc123"), Rule("a", "allow", "computer", sha256: "abc123"));
            Assert.Equal(ActionToBeTaken.Allow, allowed.ActionToBeTaken);
            Assert.Equal("a", allowed.RuleThatApplied.Id);

            // Every criterion must match: the parent differs, so the rule does not apply.
            var none = Decide(creation, Rule("b", "block", "computer", filePath: @"C:\Tools\Tool.exe", parentFileName: "cmd.exe"));
            Assert.Equal(ActionToBeTaken.Allow, none.ActionToBeTaken);
            Assert.Null(none.RuleThatApplied);
        }

        [Fact]
        public void Publisher_rules_match_the_selected_subject_parts()
        {
            var publisher = new PublisherCertInfo() { Thumbprint = "T1", SubjectRDNPairs = DistinguishedName.Parse("CN=Some  Vendor, O=Vendor Inc").ToList() };
            var creation = Creation(@"C:\a.exe", "00", "explorer.exe", publisher);
            var cn = DistinguishedName.Parse("CN=Some  Vendor, O=Vendor Inc").First();
            Func<string, bool, AutoBlockerRule> rule = (value, canonical) =>
            {
                var r = Rule("p", "block", "computer");
                r.ProcessInfo.Publisher = new RuleICPublisher() { ShouldCanonicalizeMatch = canonical, SelectedSubjectRDNPairs = new List<RuleICPublisherSubjectRDNPair>() { new RuleICPublisherSubjectRDNPair() { Name = "cn", Index = cn.Index, Value = value } } };
                return r;
            };

            Assert.Equal(ActionToBeTaken.Block, Decide(creation, rule(cn.Value, false)).ActionToBeTaken);
            Assert.Equal(ActionToBeTaken.Allow, Decide(creation, rule("some vendor", false)).ActionToBeTaken);
            Assert.Equal(ActionToBeTaken.Block, Decide(creation, rule("some vendor", true)).ActionToBeTaken);
        }

        [Fact]
        public void An_expired_rule_no_longer_applies_and_is_returned_for_pruning()
        {
            var creation = Creation(@"C:\a.exe", "00", "explorer.exe");
            var expired = Rule("old", "block", "computer", filePath: @"C:\a.exe");
            expired.Expiration = DateTime.UtcNow.AddMinutes(-1);

            var decision = Decide(creation, expired);

            Assert.Equal(ActionToBeTaken.Allow, decision.ActionToBeTaken);
            Assert.Null(decision.RuleThatApplied);
            Assert.Equal(new[] { "old" }, decision.RulesThatHaveExpired.Select(r => r.Id));
        }

        [Fact]
        public void The_same_event_is_sent_to_the_api_once_a_day()
        {
            var sent = new Dictionary<string, DateTime>();
            var creation = Creation(@"C:\a.exe", "00", "explorer.exe");
            var blocked = new DetermineActionBasedOnRulesResults(Rule("b", "block", "computer"), ActionToBeTaken.Block, new List<AutoBlockerRule>());
            var allowed = new DetermineActionBasedOnRulesResults(null, ActionToBeTaken.Allow, new List<AutoBlockerRule>());

            Assert.True(ProcessBlocker.ShouldEventBeSentToApi(creation, blocked, sent));
            Assert.False(ProcessBlocker.ShouldEventBeSentToApi(creation, blocked, sent));
            Assert.True(ProcessBlocker.ShouldEventBeSentToApi(creation, allowed, sent));
        }
    }
}
