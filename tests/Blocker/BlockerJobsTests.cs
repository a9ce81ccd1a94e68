using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroMex.Entities;
using Security.Tests.Support;
using Xunit;

namespace Security.Tests.Blocker
{
    /// <summary>
    /// RalraRio.exe from each of its starts, with the filter-driver stand-in and the stand-in API
    /// server.
    /// </summary>
    [Collection("Blocker runs")]
    public class BlockerJobsTests
    {
        static readonly string LaunchedByAgent = "-launched-by-ae-agent";

        static AutoBlockerRule Rule(string id, string action, string level, string filePath = null, string fileName = null)
        {
            var rule = new AutoBlockerRule() { Id = id, ActionAsString = action, Level = level };
            rule.ProcessInfo.File = new RuleICFile() { FilePath = filePath, FileName = fileName };
            return rule;
        }

        /// <summary>
        /// The stand-in server, taking the token the blocker runs are seeded with.
        /// </summary>
        static ApiServerFixture Api()
        {
            var api = new ApiServerFixture();
            api.Put("/stub/agent", new { authToken = "blocker-token" });
            return api;
        }

        static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void Rules_from_the_server_are_reloaded_on_the_agents_trigger_and_applied_in_order()
        {
            var name = Name("reload");
            var allowedByRule = FilterDriverTests.CopyOfSleep(name);
            var blockedByRule = FilterDriverTests.CopyOfSleep(name);
            using (var api = Api())
            using (var run = new BlockerRun(api.BaseUrl, BlockerRun.Configuration(name, new List<AutoBlockerRule>())).StartInMono(LaunchedByAgent))
            {
                Assert.True(run.WaitForLog("Blocker has been started"));
                Assert.True(BlockerRun.RunsToItsEnd(blockedByRule));

                // The company blocks the file by name; this computer allows one copy by path.
                api.Post("/stub/autoblocker-rules", JsonConvert.SerializeObject(new[]
                {
                    Rule("company-block", "block", "company", fileName: name),
                    Rule("computer-allow", "allow", "computer", filePath: allowedByRule)
                }));
                // The agent's part: fetch the rules, store them, drop the trigger file.
                var gateway = new QuaroMex.Adapters.AutoBlockerGateway.REST(() => "blocker-token", new QuaroMex.Adapters.GatewayProtocol.WebClient().Get, new QuaroMex.Adapters.GatewayProtocol.WebClient().Get);
                var configuration = BlockerRun.Configuration(name, gateway.GetRules(new ApiEndpoint().API_AUTO_BLOCKER_CHECKIN_RULES_ENDPOINT));
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                    key.SetValue("AutoBlockerConfiguration", BlockerRun.Encryption.EncryptString(JsonConvert.SerializeObject(configuration)));
                var trigger = Path.Combine(run.TempDirectory, "autoblockerUpdate.txt");
                File.WriteAllText(trigger, "");

                Assert.True(BlockerRun.Eventually(() => !File.Exists(trigger)));
                Assert.False(BlockerRun.RunsToItsEnd(blockedByRule));
                Assert.True(BlockerRun.RunsToItsEnd(allowedByRule));
            }
        }

        [Fact]
        public void A_process_matching_a_block_rule_is_blocked_logged_and_reported_and_one_matching_none_runs()
        {
            var name = Name("block");
            var blocked = FilterDriverTests.CopyOfSleep(name);
            var allowed = FilterDriverTests.CopyOfSleep(name);
            var configuration = BlockerRun.Configuration(name, new List<AutoBlockerRule>() { Rule("block-by-path", "block", "computer", filePath: blocked) });
            using (var api = Api())
            using (var run = new BlockerRun(api.BaseUrl, configuration).StartInMono(LaunchedByAgent))
            {
                Assert.True(run.WaitForLog("Blocker has been started"));

                Assert.False(BlockerRun.RunsToItsEnd(blocked));
                Assert.True(BlockerRun.RunsToItsEnd(allowed));

                Assert.True(run.WaitForLog("Finished determining action based on rules"));
                Dictionary<string, JToken> reported = null;
                Assert.True(BlockerRun.Eventually(() => (reported = api.Get("/stub/autoblocker-events").Select(e => e["event"])
                    .Where(e => new[] { blocked, allowed }.Contains((string)e["Data"]["FilePath"]))
                    .ToDictionary(e => (string)e["Data"]["FilePath"])).Count == 2));
                Assert.Equal("blocked", (string)reported[blocked]["Outcome"]);
                Assert.Equal("block-by-path", (string)reported[blocked]["Data"]["MatchedRule"]["id"]);
                Assert.Equal("allowed", (string)reported[allowed]["Outcome"]);
                Assert.Equal("matchingRuleNotFound", (string)reported[allowed]["Data"]["OutcomeReason"]);
            }
        }

        [Fact]
        public void In_audit_mode_a_matching_process_runs_and_is_reported_as_would_have_been_blocked()
        {
            var name = Name("audit");
            var path = FilterDriverTests.CopyOfSleep(name);
            var configuration = BlockerRun.Configuration(name, new List<AutoBlockerRule>() { Rule("block-by-name", "block", "computer", fileName: name) });
            configuration.Mode = "audit";
            using (var api = Api())
            using (var run = new BlockerRun(api.BaseUrl, configuration).StartInMono(LaunchedByAgent))
            {
                Assert.True(run.WaitForLog("Blocker has been started"));

                Assert.True(BlockerRun.RunsToItsEnd(path));

                JToken reported = null;
                Assert.True(BlockerRun.Eventually(() => (reported = api.Get("/stub/autoblocker-events").Select(e => e["event"]).FirstOrDefault(e => (string)e["Data"]["FilePath"] == path)) != null));
                Assert.Equal("wouldHaveBlocked", (string)reported["Outcome"]);
                Assert.Equal("inAuditMode", (string)reported["Data"]["OutcomeReason"]);
            }
        }

        [Fact]
        public void A_file_changed_in_place_is_judged_by_its_new_content()
        {
            var name = Name("changed");
            var path = FilterDriverTests.CopyOfSleep(name);
            // The same length, one letter of the usage text changed: still a sleep that runs.
            var changed = File.ReadAllBytes(path);
            changed[Encoding.ASCII.GetString(changed).IndexOf("Usage:")] = (byte)'u';
            var rule = Rule("block-by-hash", "block", "computer");
            using (var sha256 = SHA256.Create())
                rule.ProcessInfo.File.FileHash = new RuleICFileHash() { SHA256 = BitConverter.ToString(sha256.ComputeHash(changed)).Replace("-", "") };
            using (var api = Api())
            using (var run = new BlockerRun(api.BaseUrl, BlockerRun.Configuration(name, new List<AutoBlockerRule>() { rule })).StartInMono(LaunchedByAgent))
            {
                Assert.True(run.WaitForLog("Blocker has been started"));
                Assert.True(BlockerRun.RunsToItsEnd(path));

                File.WriteAllBytes(path, changed);
                Assert.False(BlockerRun.RunsToItsEnd(path));
            }
        }

        [Fact]
        public void The_window_start_opens_the_blocker_window()
        {
            using (var run = new BlockerRun(null, BlockerRun.Configuration(Name("window"), new List<AutoBlockerRule>())).StartInMono())
            {
                Func<string> windows = () =>
                {
                    var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                    return xwininfo.StandardOutput.ReadToEnd();
                };
                Assert.True(BlockerRun.Eventually(() => windows().Contains("\"RalraRio\"")));
                run.Process.Kill();
            }
        }

        [Fact]
        public void The_service_start_runs_under_mono_service_and_blocks()
        {
            var name = Name("service");
            var blocked = FilterDriverTests.CopyOfSleep(name);
            var configuration = BlockerRun.Configuration(name, new List<AutoBlockerRule>() { Rule("block-by-name", "block", "computer", fileName: name) });
            using (var run = new BlockerRun(null, configuration))
            {
                run.Start("mono-service", $"-l:\"{Path.Combine(run.Directory, "service.lock")}\" \"{BlockerRun.Exe}\" -run-as-windows-service");
                var serviceLog = Path.Combine(run.Directory, "logs", "service-log.txt");

                Assert.True(BlockerRun.Eventually(() => File.Exists(serviceLog) && File.ReadAllText(serviceLog).Contains("Service has started")));
                Assert.True(run.WaitForLog("Blocker has been started"));
                Assert.False(BlockerRun.RunsToItsEnd(blocked));
            }
        }
    }
}
