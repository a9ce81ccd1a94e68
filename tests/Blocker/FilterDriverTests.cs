using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalraRio.Adapters.FilterDriver;
using Xunit;

namespace Security.Tests.Blocker
{
    public class FilterDriverTests
    {
        /// <summary>
        /// A copy of sleep under a name of its own, so that only processes the test starts are
        /// monitored.
        /// </summary>
        internal static string CopyOfSleep(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy("/bin/sleep", path);
            return path;
        }

        internal static Process Run(string path, string arguments)
        {
            return Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
        }

        [Fact]
        public void A_decision_later_than_the_driver_waits_is_not_applied()
        {
            var name = "late-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var path = CopyOfSleep(name);
            IPort driver = new CBFSFilterDriver() { DecisionTimeoutMilliseconds = 300 };
            var timedOut = new TaskCompletionSource<int>();
            driver.OnProcessCreation += (sender, e) => { Thread.Sleep(1500); e.Action = ActionToBeTaken.Block; };
            driver.OnProcessCreationTimedOut += (sender, e) => timedOut.TrySetResult(e.ProcessId);
            driver.AddFileNameToMonitor(name);
            try
            {
                var process = Run(path, "1");

                Assert.True(timedOut.Task.Wait(5000));
                Assert.Equal(process.Id, timedOut.Task.Result);
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
            }
            finally
            {
                driver.Stop();
            }
        }
    }
}
