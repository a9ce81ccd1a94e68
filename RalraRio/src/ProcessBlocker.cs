/*
 * Intercepts process creation reported by a filter driver, decides for each process whether to
 * allow or block it using ordered rules, and reports the decision. The constructor creates the
 * driver and several closures that share local state: the rule set, a run flag and the driver
 * itself. Start must be called to apply configuration and to begin watching marker files in the
 * app temp directory, which trigger reconfiguration or shutdown. For each new process, the handler
 * gathers identity, owner, hash and publisher data (cached by process and by file) and sets the
 * driver action synchronously. A separate thread then drops expired rules and writes logs and API
 * events, while Stop stops the driver and ends the whole process.
 */
using RalraRio.Adapters.FilterDriver;
using RalraRio.Entities;
using RalraRio.Lib;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace RalraRio
{


    /// <summary>
    /// Behaviour is held mostly in delegate fields built by the constructor, so Start, Stop,
    /// ApplyConfiguration and DetermineActionBasedOnRules all close over the same rule set, run
    /// flag and driver instance.
    /// </summary>
    public class ProcessBlocker
    {
        /// <summary>
        /// Reloads configuration from Core state, pushes mode and monitored file names to the
        /// driver, rebuilds the ordered rules and clears the update marker file. It runs from
        /// Start, from the update-file watcher and after expired rules are removed.
        /// </summary>
        private Action ApplyConfiguration;

        /// <summary>
        /// Evaluates the current ordered rules for one process-creation event. It never throws to
        /// its caller: any failure yields an Allow result with no rule.
        /// </summary>
        private Func<ProcessCreationEvent, AutoBlockerExecutionMode, bool, DetermineActionBasedOnRulesResults> DetermineActionBasedOnRules;
        /// <summary>
        /// Read on each pass of the keep-alive loop, so enabling it after Start still takes effect
        /// within one polling interval.
        /// </summary>
        private bool _isValnoRioAgentServiceMonitoringEnabled;

        /// <summary>
        /// Set in the constructor; each call starts a keep-alive thread, applies configuration and
        /// registers two new file watchers.
        /// </summary>
        public Action Start;
        /// <summary>
        /// Stops the driver and then exits the process, even if stopping the driver failed.
        /// </summary>
        public Action Stop;

        /// <summary>
        /// Fire-and-forget: each message is written on a thread-pool task, so entries from
        /// different calls can land out of order, and write failures are swallowed.
        /// </summary>
        private Action<string> writeToLog;

        /// <summary>
        /// Carries human-readable text about each decision; the static logging helpers raise it on
        /// the Core singleton instance, not on the object passed in.
        /// </summary>
        public event EventHandler<string> OnShowOnForm;

        /// <summary>
        /// Turns on the check that stops the blocker once the ValnoRioAgent service, after having
        /// been seen running, is no longer running.
        /// </summary>
        public void EnableValnoRioAgentServiceMonitoring()
        {
            _isValnoRioAgentServiceMonitoringEnabled = true;
        }

        // this is to prevent individual workstation report the same event to API
        // if there are lots of users using same software at same time
        // we do not want to flood our servers.
        private Dictionary<string, DateTime> _compositKeysOfEventsThatHaveBeenSent = new Dictionary<string, DateTime>();

        public ProcessBlocker()
        {
            // Task.Run returns at once, so a caller on the process-creation path never waits for
            // the log write.
            this.writeToLog = messageToLog => Task.Run(() =>
            {
                try
                {
                    Core.GetCore().AutoBlockerLog.WriteLine(messageToLog);
                }
                catch
                {

                }
            });

            // These three locals are captured by every lambda below and shared across threads:
            // ApplyConfiguration replaces the rules, the keep-alive loop reads the flag, and Stop
            // uses the driver.
            OrderedAutoBlockerRules orderedAutoBlockerRules = null;
            bool keepProcessBlockerRunning = true;
            // One driver instance is created per ProcessBlocker, and its events are subscribed
            // before any configuration is applied.
            Adapters.FilterDriver.IPort filterDriver = new Adapters.FilterDriver.CBFSFilterDriver();


            filterDriver.OnActivity += new EventHandler<ActivityEvent>(ProcessBlocker_OnActivityHandler);
            filterDriver.OnError += new EventHandler<FilterDriverError>(FilterDriver_OnErrorHandler);
            filterDriver.OnProcessCreation += new EventHandler<FilterDriverProcessCreationEvent>(FilterDriver_OnProcessCreationHandler);

            ApplyConfiguration = () =>
            {
                try
                {
                    writeToLog("Applying configuration");

                    var configuration = Core.GetCore().State.GetAutoBlockerConfiguration();

                    // The driver receives the raw mode string and process list; the rule
                    // evaluation below uses the parsed mode separately.
                    Lib.ProcessBlocker.ApplyConfiguration(configuration.Mode,
                                        configuration.FileNamesOfProcessesToMonitor,
                                        filterDriver);

                    // Disabled mode only clears the loop flag, so the keep-alive loop ends within
                    // its 5-second sleep; only this closure ever clears the flag.
                    if (AutoBlockerExecutionMode.Parse(configuration.Mode) == AutoBlockerExecutionMode.Disabled)
                    {
                        keepProcessBlockerRunning = false;
                    }
                    // Replaced before the marker file is deleted, so evaluations that follow the
                    // deletion see the new rules.
                    orderedAutoBlockerRules = new OrderedAutoBlockerRules(configuration.Rules);

                    var done = false;
                    // Retries every 500 ms without limit until the update marker is gone or
                    // absent, so a file that stays locked keeps this call, and the thread running
                    // it, waiting.
                    while (!done)
                    {
                        try
                        {
                            var fileThatIndicatesUpdateFunctionThatAppliesConfiguration = ApplicationPaths.GetTempFilePath("autoblockerUpdate.txt");
                            // Only Created and Changed are watched, so deleting the marker does
                            // not re-trigger this method, and the next write of the file is seen
                            // as a new update.
                            if (File.Exists(fileThatIndicatesUpdateFunctionThatAppliesConfiguration))
                            {
                                writeToLog("Deleting file (" + fileThatIndicatesUpdateFunctionThatAppliesConfiguration + ")");
                                File.Delete(fileThatIndicatesUpdateFunctionThatAppliesConfiguration);
                                writeToLog("Finished deleting file (" + fileThatIndicatesUpdateFunctionThatAppliesConfiguration + ")");
                            }
                            done = true;
                        }
                        catch (Exception e)
                        {
                            writeToLog("Error while deleting file: " + e.Message);
                            Thread.Sleep(500);
                            writeToLog("Will try to delete file again");
                        }
                    }

                    writeToLog("Finished applying configuration");
                }
                catch (Exception e)
                {
                    // Any failure before the marker step leaves the previous driver configuration
                    // and rules in place.
                    writeToLog("ERROR: ApplyConfiguration: " + e.Message);
                }
            };

            DetermineActionBasedOnRules = (processCreationEvent, autoBlockerMode, technicianMode) =>
            {
                try
                {
                    writeToLog(string.Format("[{0}] Determining action based on rules", processCreationEvent.ProcessInfo.ProcessId));
                

                    // A process can be created before Start has run ApplyConfiguration, so the
                    // rules are built lazily from stored configuration on first use.
                    if (orderedAutoBlockerRules == null)
                    {
                        orderedAutoBlockerRules = new OrderedAutoBlockerRules(Core.GetCore().State.GetAutoBlockerConfiguration().Rules);
                    }

                    var result = Lib.ProcessBlocker.DetermineActionBasedOnRules(orderedAutoBlockerRules, processCreationEvent, autoBlockerMode, technicianMode);
                    writeToLog(string.Format("[{0}] Finished determining action based on rules", processCreationEvent.ProcessInfo.ProcessId));
                    return result;
                }
                catch (Exception e)
                {
                    writeToLog(string.Format("[{0}] ERROR determining action based on rules: ", processCreationEvent.ProcessInfo.ProcessId) + e.Message);
                    // Fails open: an evaluation error allows the process, with a null rule and an
                    // empty expired-rule list so callers can read the counts safely.
                    return new DetermineActionBasedOnRulesResults(null, ActionToBeTaken.Allow, new List<AutoBlockerRule>());
                }
            };

            this.Start = () =>
            {
                try
                {
                    Core.GetCore().AutoBlockerLog.Start();
                    writeToLog("Starting Blocker");

                    // Starts unsignalled; Start blocks on it until the background thread is inside
                    // the HandleConcurrency callback.
                    var manualResetEventForThreadForLongRunningTasks = new ManualResetEvent(false);
                    var threadForLongRunningTasks = new Thread(() =>
                    {
                        // Polls every 5 seconds while the run flag is set. If monitoring is on, it
                        // stops the blocker only after the service went from seen-running to not
                        // running, so a service that was never installed or never started does not
                        // trigger Stop.
                        Action keepProcessAlive = () =>
                        {
                            var serviceName = "ValnoRioAgent";
                            var hasSeenValnoRioAgent = false;

                            while (keepProcessBlockerRunning)
                            {
                                if (_isValnoRioAgentServiceMonitoringEnabled)
                                {
                                    if (IsServiceRunning(serviceName))
                                    {
                                        hasSeenValnoRioAgent = true;
                                    }
                                    else
                                    {
                                        if (hasSeenValnoRioAgent)
                                        {
                                            this.writeToLog(serviceName + " is no longer running");
                                            // Stop exits the process, so the return after it is
                                            // reached only if Stop itself returns.
                                            Stop();
                                            return;
                                        }
                                    }
                                }

                                // keep process alive
                                Thread.Sleep(5000);
                            }
                        };

                        // Signalled first inside the concurrency callback, before the long loop
                        // starts; otherwise WaitOne in Start would never return, because
                        // keepProcessAlive does not return while the blocker runs.
                        var signalThatThreadHasStarteAndItIsSafeToContinue = new Action(() =>
                        {
                            // At this point, we are in a second thread while
                            // the main thread is still blocked by manualResetEventForThreadForLongRunningTasks.WaitOne();
                            // 
                            // which means that nothing else in the main thread that it could be happening will be competing
                            // for the filterDriver resource.

                            // So, lets now signal manualResetEventForThreadForLongRunningTasks.Set(),
                            // so now that threadForLongRunningTasks has already started
                            // the main thread can move forward and start more stuff
                            manualResetEventForThreadForLongRunningTasks.Set();
                        });

                        try
                        {

                            // The keep-alive loop runs inside this wrapper for its whole lifetime,
                            // keyed by the given name.
                            QuaroMex.Lib.State.HandleConcurrency("RalraRio.ProcessBlocker.Start", () =>
                            {
                                signalThatThreadHasStarteAndItIsSafeToContinue();

                                keepProcessAlive();

                            }, true);
                        }
                        catch (Exception e)
                        {
                            this.writeToLog("Error while starting Blocker: " + e.Message);
                            // if we are here it is because of a defect or because of what is in catch statement we are trying to prevent
                            // we want to crash the program in that case, so then an alarm is raised
                            // this is essential for robustness
                            Environment.Exit(0);
                        }
                    });

                    // The order matters: the thread must start and signal before configuration is
                    // applied, as the long comment above explains.
                    threadForLongRunningTasks.Start();
                    manualResetEventForThreadForLongRunningTasks.WaitOne();


                    // Runs synchronously on the caller's thread, including any wait for the update
                    // marker to be deletable.
                    ApplyConfiguration();


                    // Watchers are created after configuration is applied, so an update file
                    // written earlier in startup is handled by the call above rather than by an
                    // event.
                    ListenForAutoBlockerConfigurationChanges();
                    ListenForAutoBlockerMustClose();

                    writeToLog("Blocker has been started");
                }
                catch (Exception e)
                {
                    writeToLog("Error Starting Blocker: " + e.Message);
                }
            };
            this.Stop = () =>
            {
                try
                {
                    // Any error from the driver is logged directly to the log, bypassing the async
                    // writeToLog, since the process exits right after.
                    filterDriver.Stop();
                }
                catch (Exception e)
                {
                    Core.GetCore().AutoBlockerLog.WriteLine("Error Stopping Blocker: " + e.Message);
                }
                Environment.Exit(0);
            };


            
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(
        IntPtr ProcessHandle, // handle to process
        UInt32 DesiredAccess, // desired access to process
        out IntPtr TokenHandle // handle to open access token
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Queries the Service Control Manager by name each time it is called. An unknown service
        /// name or any query error counts as not running.
        /// </summary>
        private static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                // ServiceController will throw an exception if the service is not installed.
                return false;
            }
        }



        /// <summary>
        /// Builds a multi-line banner for the form. The mode shown is read from current
        /// configuration at call time, not taken from the decision, and sentData is the serialized
        /// API payload. A null rule is shown as "none".
        /// </summary>
        private string GetActionTakenMessage(ProcessCreationEvent processCreationEvent, string outcome, AutoBlockerRule ruleThatApplied, string sentData)
        {
            var ruleId =
                ruleThatApplied != null
                ? ruleThatApplied.Id
                : "none";

            var actionTakenMessage =  "________________________________________________________________________________________" + Environment.NewLine;


            actionTakenMessage += "Process creation detected: " + DateTime.Now.ToString() + Environment.NewLine;
            actionTakenMessage += "________________________________________________________________________________________" + Environment.NewLine;
            actionTakenMessage += "       Parent process name:" + processCreationEvent.ParentProcessInfo.File.FileName + Environment.NewLine;
            actionTakenMessage += "       Procces MD5 hash: " + processCreationEvent.ProcessInfo.File.FileHash.MD5 + Environment.NewLine;
            actionTakenMessage += "       Procces SHA256 hash: " + processCreationEvent.ProcessInfo.File.FileHash.SHA256 + Environment.NewLine;
            actionTakenMessage += "       Procces file name: " + processCreationEvent.ProcessInfo.File.FileName + " -> " + outcome + " because is in " + Core.GetCore().State.GetAutoBlockerConfiguration().Mode + " mode." + Environment.NewLine + Environment.NewLine;

            actionTakenMessage += "-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x" + Environment.NewLine + Environment.NewLine;

            actionTakenMessage += "       Rule that applied: " + ruleId + Environment.NewLine + Environment.NewLine;

            actionTakenMessage += sentData + Environment.NewLine + Environment.NewLine;
            actionTakenMessage += "-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x" + Environment.NewLine + Environment.NewLine;
            actionTakenMessage += "________________________________________________________________________________________";
            return actionTakenMessage;
        }

        /// <summary>
        /// Watches the temp directory for the close marker; a create or write of it ends the
        /// process through OnAutoBlockerMustClose.
        /// </summary>
        private void ListenForAutoBlockerMustClose()
        {
            var fileWatcher = new FileSystemWatcher();
            var directory = ApplicationPaths.GetTempDirectory();

            fileWatcher.Path = directory;


            fileWatcher.NotifyFilter = NotifyFilters.LastWrite
                | NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.LastAccess;

            // Filter is an exact file name, so only that one marker file raises events.
            fileWatcher.Filter = "autoblockerClose.txt";

            fileWatcher.Created += OnAutoBlockerMustClose;
            fileWatcher.Changed += OnAutoBlockerMustClose;

            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Watches the temp directory for the update marker. Created and Changed can both fire for
        /// one write, so configuration may be reapplied more than once per update; each run reloads
        /// from current state.
        /// </summary>
        private void ListenForAutoBlockerConfigurationChanges()
        {
            var fileWatcher = new FileSystemWatcher();
            var directory = ApplicationPaths.GetTempDirectory();

            fileWatcher.Path = directory;


            fileWatcher.NotifyFilter = NotifyFilters.LastWrite
                | NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.LastAccess;

            fileWatcher.Filter = "autoblockerUpdate.txt";

            fileWatcher.Created += OnAutoBlockerConfigurationChanged;
            fileWatcher.Changed += OnAutoBlockerConfigurationChanged;


            // Begin watching.
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Deletes the close marker, retrying every 500 ms until it succeeds, then calls Stop,
        /// which exits the process. A path not ending in the marker name skips the delete but still
        /// stops.
        /// </summary>
        private void OnAutoBlockerMustClose(object sender, FileSystemEventArgs e)
        {
            var done = false;
            while (!done)
            {
                try
                {
                    if (e.FullPath.EndsWith("autoblockerClose.txt"))
                    {
                        File.Delete(e.FullPath);
                    }

                    done = true;
                }
                catch
                {
                    Thread.Sleep(500);
                }
            }


            Stop();
        }

        /// <summary>
        /// Runs ApplyConfiguration on the watcher's thread, so an update can run while a
        /// process-creation thread also calls it after pruning rules.
        /// </summary>
        private void OnAutoBlockerConfigurationChanged(object sender, FileSystemEventArgs e)
        {
            ApplyConfiguration();
        }

        /// <summary>
        /// Forwards driver activity text to the async log.
        /// </summary>
        private void ProcessBlocker_OnActivityHandler(object sender, ActivityEvent activityEvent)
        {
            writeToLog(activityEvent.Message);
        }

        private void FilterDriver_OnErrorHandler(object sender, FilterDriverError e)
        {
            // Written straight to the log rather than through writeToLog.
            Core.GetCore().AutoBlockerLog.WriteLine(string.Format("FilterDriverError: ({0}) {1}", e.ErrorCode, e.Description));
        }

        /// <summary>
        /// Runs on the driver's notification path. It gathers process data, sets e.Action, and
        /// moves rule pruning, logging and API reporting to a new thread, so the decision on e does
        /// not wait for them.
        /// </summary>
        private void FilterDriver_OnProcessCreationHandler(object sender, FilterDriverProcessCreationEvent e)
        {
            

            DetermineActionBasedOnRulesResults results = null;

            // Mode and technician flag are read once here and passed to both evaluations, so one
            // event uses a single consistent view even if configuration changes meanwhile.
            var autoBlockerMode = AutoBlockerExecutionMode.Parse(Core.GetCore().State.GetAutoBlockerConfiguration().Mode);
            var isInTechnicianMode = Core.GetCore().State.GetTechnicianMode();


            // Audit mode or technician mode means the result is Allow whatever the rules say. For
            // example, Audit plus a matching Block rule still lets the process run.
            var canNeverBlock =
                autoBlockerMode == AutoBlockerExecutionMode.Audit
                || isInTechnicianMode ;


            // This runs before the allow shortcut, so even non-blocking modes pay for token, hash
            // and certificate lookups on this path; a failure here propagates out of the handler
            // before e.Action is set.
            var processCreationEvent = this.GetProcessCreationFromFilterDriverProcessCreationEvent(e);

            // Skipping rule evaluation here keeps it off the synchronous path when the answer is
            // fixed; the rules are still evaluated on the background thread for reporting.
            if (canNeverBlock)
            {
                results = new DetermineActionBasedOnRulesResults(rule: null, ActionToBeTaken.Allow, new List<AutoBlockerRule>());
            }
            else
            {
                // Evaluated through the Core singleton's ProcessBlocker rather than this instance.
                results = Core.GetCore().ProcessBlocker.DetermineActionBasedOnRules(processCreationEvent, autoBlockerMode, isInTechnicianMode);
            }

            // Set before the background thread starts, and not changed afterwards.
            e.Action = results.ActionToBeTaken;


            var t = new Thread(() =>
            {
                try
                {
                    // Replaces the placeholder Allow result with the real rule match, so the
                    // report shows which rule would have applied.
                    if (canNeverBlock)
                    {
                        results = Core.GetCore().ProcessBlocker.DetermineActionBasedOnRules(processCreationEvent, autoBlockerMode, isInTechnicianMode);

                    }

                    // The evaluator reports rules that have expired. Each is removed by Id from
                    // the stored configuration, the result is saved, and configuration is
                    // reapplied so both driver and rules reflect the removal.
                    if (results.RulesThatHaveExpired.Count > 0)
                    {
                        var autoBlockerConfiguration = Core.GetCore().State.GetAutoBlockerConfiguration();

                        foreach (var rule in results.RulesThatHaveExpired)
                        {
                            autoBlockerConfiguration.Rules.RemoveAll(storedRule => storedRule.Id == rule.Id);
                        }
                        Core.GetCore().State.SetAutoBlockerConfiguration(autoBlockerConfiguration);
                        ApplyConfiguration();
                    }

                    try
                    {
                        // Reporting failures are ignored so that they do not hit the outer catch
                        // and log an error for the whole thread.
                        SendEvent(processCreationEvent, results);
                    }
                    catch (Exception)
                    {
                        // pass
                    }
                }
                catch (Exception ex)
                {
                    writeToLog("ERROR in process creation handler thread: " + ex.Message);
                }
            });

            t.Start();
        }


        /// <summary>
        /// Combines driver-supplied data for the new process with data read live from the parent
        /// process by id, whose name and path come from its main module.
        /// </summary>
        private ProcessCreationEvent GetProcessCreationFromFilterDriverProcessCreationEvent(FilterDriverProcessCreationEvent filterDriverProcessCreationEvent)
        {
            var processCreation = new ProcessCreationEvent()
            {
                CommandLine = filterDriverProcessCreationEvent.CommandLine,
            };

            writeToLog("About to get Process info (" + filterDriverProcessCreationEvent.ProcessFileName + ")");
            // The new process's name and path come from the driver event rather than from Process,
            // unlike the parent below.
            processCreation.ProcessInfo = GetInfoForProcessBeingCreated(filterDriverProcessCreationEvent.ProcessId,
                                                                                filterDriverProcessCreationEvent.ProcessFileName,
                                                                                filterDriverProcessCreationEvent.ProcessFullPath);
            writeToLog("Finished getting Process info (" + filterDriverProcessCreationEvent.ProcessFileName + ")");

            writeToLog("About to get Parent Process info (" + filterDriverProcessCreationEvent.ProcessFileName + ")");
            // its name is not correct so lets try to get it from process
            processCreation.ParentProcessInfo = GetInfoForExistingProcess(filterDriverProcessCreationEvent.ParentProcessId);
            writeToLog("Finished getting Parent Process info (" + filterDriverProcessCreationEvent.ProcessFileName + ")");

            return processCreation;
        }

        private AutoBlockerEventProcessInfo GetInfoForProcessBeingCreated(int processId,
                                                                            string fileName,
                                                                            string filePath)
        {
            // Process.GetProcessById throws if no process with that id is running, and nothing
            // here catches it.
            var myProcess = Process.GetProcessById(processId);

            // def cant be blocking! this would kill the wait in 
            // process creation
            // handler!!!
            return GetInfoForProcess(myProcess, fileName, filePath);
        }

        /// <summary>
        /// Looks up a running process by id and reads its main module name and path. If reading the
        /// module fails, both stay empty strings and the token, hash and certificate steps run with
        /// an empty path.
        /// </summary>
        private AutoBlockerEventProcessInfo GetInfoForExistingProcess(int processId)
        {
            var myProcess = Process.GetProcessById(processId);

            var fileName = "";
            var filePath = "";


            try
            {
                fileName = myProcess.MainModule.ModuleName;
                filePath = myProcess.MainModule.FileName;
            }
            catch (Exception)
            {
                // pass
            }

            // def cant be blocking! this would kill the wait in 
            // process creation
            // handler!!!
            return GetInfoForProcess(myProcess, fileName, filePath);
        }


        /// <summary>
        /// Static, so it is shared by every ProcessBlocker instance. The key is process id plus
        /// lower-cased path, and entries expire one UTC hour after being added.
        /// </summary>
        private static Dictionary<string, CachedAutoBlockerEventProcessInfo> _CachedAutoBlockerEventProcessInfos = new Dictionary<string, CachedAutoBlockerEventProcessInfo>();
        /// <summary>
        /// Pairs cached process info with the UTC time after which it is eligible for removal.
        /// </summary>
        private class CachedAutoBlockerEventProcessInfo
        {
            public AutoBlockerEventProcessInfo AutoBlockerEventProcessInfo { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        /// <summary>
        /// Static per-algorithm hash caches keyed by the exact path string. Entries are dropped
        /// when the file's write time or size changes, or (for MD5) after one hour.
        /// </summary>
        private static Dictionary<string, fileToHash> _md5Hashes = new Dictionary<string, fileToHash>();
        private static Dictionary<string, fileToHash> _sha256Hashes = new Dictionary<string, fileToHash>();

        /// <summary>
        /// Snapshot of a file's last write time and length taken when the entry was created, used
        /// by RemoveIfChanged to detect that the file changed since hashing.
        /// </summary>
        private class fileToHash
        {
            public string filePath { get; set; }
            public DateTime fileDate { get; set; }

            public long fileSize { get; set; }
            public string hash { get; set; }

            public DateTime hashExpireDate { get; set; }
        }

        /// <summary>
        /// Serves an MD5 hash from cache when the file still has the recorded write time and size.
        /// Otherwise it computes the hash through AppSecurityInfo and stores it. Expired MD5
        /// entries are purged first.
        /// </summary>
        private static string GetMD5Hash(string filePath)
        {
            CheckExpiredCache();
            RemoveIfChanged(filePath, _md5Hashes);


            if (!_md5Hashes.ContainsKey(filePath))
            {
                // maybe this is what takes time
                // might be faster with multithreading parameters
                // maybe use vector operations?
                var md5Entry = getNewFileToHash(filePath);
                md5Entry.hash = Core.GetCore().AppSecurityInfo.CheckMD5(filePath);

                _md5Hashes.Add(filePath, md5Entry);
            }

            // The entry is present here either from an earlier call or from the add just above, so
            // value is set.
            _md5Hashes.TryGetValue(filePath, out var value);

            return value.hash;
        }

        /// <summary>
        /// Same pattern as GetMD5Hash, but it hashes locally with SHA-256 and runs the MD5 expiry
        /// sweep rather than one over this dictionary; entries here are dropped only when the file
        /// changes.
        /// </summary>
        private static string GetSHA256Hash(string filePath)
        {
            CheckExpiredCache();
            RemoveIfChanged(filePath, _sha256Hashes);

            if (!_sha256Hashes.ContainsKey(filePath))
            {
                // maybe this is what takes time
                // might be faster with multithreading parameters
                // maybe use vector operations?
                var sha256Entry = getNewFileToHash(filePath);

                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    using (FileStream fileStream = System.IO.File.OpenRead(filePath))
                    {

                        // Converts the 32-byte digest to 64 lower-case hex characters:
                        // BitConverter yields "AB-CD-…", and removing dashes and lowering gives
                        // "abcd…".
                        sha256Entry.hash = BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", String.Empty).ToLower();
                        _sha256Hashes.Add(filePath, sha256Entry);

                    }
                }
            }

            _sha256Hashes.TryGetValue(filePath, out var value);

            return value.hash;
        }

        /// <summary>
        /// Captures write time and length before the hash is computed, so a file modified during
        /// hashing gets a stale snapshot and is rehashed on the next lookup.
        /// </summary>
        private static fileToHash getNewFileToHash(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            var timeUntilCacheForThisEtrryExpires = 1;

            return new fileToHash()
            {
                filePath = filePath,
                fileDate = fileInfo.LastWriteTime,
                hashExpireDate = System.DateTime.Now.AddHours(timeUntilCacheForThisEtrryExpires),
                fileSize = fileInfo.Length
            };
        }

        /// <summary>
        /// Uses local time, matching hashExpireDate set by getNewFileToHash. An entry made at 10:00
        /// is removed by the first sweep after 11:00.
        /// </summary>
        private static void CheckExpiredCache()
        {
            var keysToRemove = _md5Hashes.Where(kv => kv.Value.hashExpireDate < System.DateTime.Now).Select(kv => kv.Key).ToList();

            foreach (var key in keysToRemove)
            {
                _md5Hashes.Remove(key);
            }
        }

        /// <summary>
        /// Drops a cached entry when either the last write time or the length differs from now. For
        /// example, a file rewritten with the same size but a new timestamp is rehashed.
        /// </summary>
        private static void RemoveIfChanged(string filePath, Dictionary<string, fileToHash> dictionary)
        {
            if (dictionary.TryGetValue(filePath, out fileToHash cachedEntry))
            {
                var fileInfo = new FileInfo(filePath);
                if (cachedEntry.fileDate != fileInfo.LastWriteTime || cachedEntry.fileSize != fileInfo.Length)
                {
                    dictionary.Remove(filePath);
                }
            }
        }

        /// <summary>
        /// Builds identity and file data for one process. It returns a cached copy when one exists,
        /// otherwise it reads the process token, then hashes and publisher certificate, caching
        /// only a fully successful result.
        /// </summary>
        private AutoBlockerEventProcessInfo GetInfoForProcess(Process process, string fileName, string filePath)
        {
            // could this be taking a long time and thus making a
            // big delay for the process creator?

            // maybe we need to make multithreading for the part that builds
            // the info for the process?


            var cacheKey = process.Id + "|" + filePath.ToLower();
            // Expired entries are swept only on a cache hit, before the found entry is returned.
            if (_CachedAutoBlockerEventProcessInfos.TryGetValue(cacheKey, out var cachedAutoBlockerEventProcessInfo))
            {
                var keysToRemove = _CachedAutoBlockerEventProcessInfos.Where(kv => kv.Value.ExpiresAt < DateTime.UtcNow).Select(kv => kv.Key).ToList();

                foreach (var key in keysToRemove)
                {
                    _CachedAutoBlockerEventProcessInfos.Remove(key);
                }

                writeToLog("Found process info in cache (" + fileName + ")");
                return cachedAutoBlockerEventProcessInfo.AutoBlockerEventProcessInfo;
            }
            writeToLog("Did not find process info in cache (" + fileName + ")");


            var token = IntPtr.Zero;
            var isComplete = true;

            var autoBlockerEventProcessInfo = new AutoBlockerEventProcessInfo();

            autoBlockerEventProcessInfo.File = new AutoBlockerEventFileInfo();
            autoBlockerEventProcessInfo.File.FileHash = new RuleICFileHash();

            autoBlockerEventProcessInfo.ProcessId = process.Id;
            autoBlockerEventProcessInfo.File.FileName = fileName;
            autoBlockerEventProcessInfo.File.FilePath = filePath;
            autoBlockerEventProcessInfo.ProcessName = process.ProcessName;

            try
            {
                // The return value is not checked; if the call fails, token stays zero, and
                // creating WindowsIdentity from it is expected to throw into the catch below.
                OpenProcessToken(process.Handle, 8, out token);

                using var wi = new WindowsIdentity(token);
                var ownerSid = wi.Owner;

                autoBlockerEventProcessInfo.ImpersonationLevel = wi.ImpersonationLevel;

                // can be null
                if (wi.Actor == null)
                {
                    // Actor is null when the token carries no separate actor identity; an empty
                    // string keeps the JSON field non-null.
                    autoBlockerEventProcessInfo.ActorName = "";
                }
                else
                {
                    autoBlockerEventProcessInfo.ActorName = wi.Actor.Name;
                }

                autoBlockerEventProcessInfo.OwnerName = ownerSid.Value;

                // This flag is tested on the token's owner SID, while the two below are tested on
                // the user SID.
                autoBlockerEventProcessInfo.OwnerIsBuiltinAdministratorsSid =
                    ownerSid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

                autoBlockerEventProcessInfo.OwnerIsAccountDomainAdminsSid =
                    wi.User.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid);

                autoBlockerEventProcessInfo.OwnerIsLocalSystemSid =
                    wi.User.IsWellKnown(WellKnownSidType.LocalSystemSid);


                autoBlockerEventProcessInfo.WindowsUserName = wi.Name;

                autoBlockerEventProcessInfo.WindowsUserIsBuiltinAdministratorsSid =
                    wi.User.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

                autoBlockerEventProcessInfo.WindowsUserIsAccountDomainAdminsSid =
                    wi.User.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid);

                autoBlockerEventProcessInfo.WindowsUserIsLocalSystemSid =
                    wi.User.IsWellKnown(WellKnownSidType.LocalSystemSid);
            }
            catch (Exception e)
            {
                isComplete = false;
                writeToLog("Error Getting Info For Process: " + e.Message);
            }
            finally
            {
                // The token handle is closed whether or not reading it succeeded; the
                // WindowsIdentity is disposed at the end of the try block.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }

            // The file is identified apart from its owner, so a process whose token cannot be
            // read can still match a rule by path, hash or publisher.
            try
            {
                // An empty or unreadable path makes hashing throw; that marks the info incomplete
                // and leaves the remaining hash and certificate fields unset.
                writeToLog("About to get MD5 hash (" + fileName + ")");
                var md5 = GetMD5Hash(autoBlockerEventProcessInfo.File.FilePath);
                writeToLog("Finished getting MD5 hash (" + fileName + ")");

                writeToLog("About to get SHA256 hash (" + fileName + ")");
                var hashes = new AppFileHashes(md5, GetSHA256Hash(autoBlockerEventProcessInfo.File.FilePath));
                writeToLog("Finished getting SHA256 hash (" + fileName + ")");

                autoBlockerEventProcessInfo.File.FileHash.MD5 = hashes.MD5;
                autoBlockerEventProcessInfo.File.FileHash.SHA256 = hashes.SHA256;

                writeToLog("About to get cert info (" + fileName + ")");
                // Publisher data comes from AppSecurityInfo for the same path that was hashed.
                var fileCertificate = Core.GetCore().AppSecurityInfo.GetPublisherCertInfo(autoBlockerEventProcessInfo.File.FilePath);
                writeToLog("Finished getting cert info (" + fileName + ")");
                autoBlockerEventProcessInfo.PublisherCertInfo = fileCertificate.PublisherCertInfo;


            }
            catch (Exception e)
            {
                isComplete = false;
                writeToLog("Error Getting Info For Process: " + e.Message);
            }


            // UTC here, unlike the local-time expiry in the hash caches.
            cachedAutoBlockerEventProcessInfo = new CachedAutoBlockerEventProcessInfo()
            {
                AutoBlockerEventProcessInfo = autoBlockerEventProcessInfo,
                ExpiresAt = DateTime.UtcNow.AddHours(1)
            };
            // Half-filled info is not kept, so the next process creation reads it again.
            if (isComplete)
            {
                _CachedAutoBlockerEventProcessInfos.Add(cacheKey, cachedAutoBlockerEventProcessInfo);
            }

            return autoBlockerEventProcessInfo;
        }

        /// <summary>
        /// Serializes one decision for the API and raises Windows log events and form messages. The
        /// creation log is written for every event, matched-rule or blocked logs only when a rule
        /// applied, and the API send is gated by the dedupe check.
        /// </summary>
        private void SendEvent(ProcessCreationEvent e, DetermineActionBasedOnRulesResults results)
        {
            var modeStr = Core.GetCore().State.GetAutoBlockerConfiguration().Mode;

            // Anonymous object property names become the JSON keys through Newtonsoft, so renaming
            // one changes the API payload.
            object parentData = new
            {
                ProcessId = e.ParentProcessInfo.ProcessId,
                ProcessName = e.ParentProcessInfo.ProcessName,
                ImpersonationLevel = e.ParentProcessInfo.ImpersonationLevel,
                ActorName = e.ParentProcessInfo.ActorName,
                PublisherCertInfo = e.ParentProcessInfo.PublisherCertInfo,
                FilePath = e.ParentProcessInfo.File.FilePath,
                FileHash = e.ParentProcessInfo.File.FileHash,
                OwnerName = e.ParentProcessInfo.OwnerName,
                OwnerIsBuiltinAdministratorsSid = e.ParentProcessInfo.OwnerIsBuiltinAdministratorsSid,
                OwnerIsAccountDomainAdminsSid = e.ParentProcessInfo.OwnerIsAccountDomainAdminsSid,
                OwnerIsLocalSystemSid = e.ParentProcessInfo.OwnerIsLocalSystemSid,
                WindowsUserName = e.ParentProcessInfo.WindowsUserName,
                WindowsUserIsBuiltinAdministratorsSid = e.ParentProcessInfo.WindowsUserIsBuiltinAdministratorsSid,
                WindowsUserIsAccountDomainAdminsSid = e.ParentProcessInfo.WindowsUserIsAccountDomainAdminsSid,
                WindowsUserIsLocalSystemSid = e.ParentProcessInfo.WindowsUserIsLocalSystemSid,

                // New in version 9.2.0
                FileName = e.ParentProcessInfo.File.FileName

            };


            var isInTechnicianMode = Core.GetCore().State.GetTechnicianMode();
            // Mode is parsed from configuration read at send time, which can differ from the mode
            // used when the decision was made.
            var outcome = GetOutcome(results.ActionToBeTaken, AutoBlockerExecutionMode.Parse(modeStr), isInTechnicianMode);

            var outcomeReason = GetOutcomeReason(results.RuleThatApplied, AutoBlockerExecutionMode.Parse(modeStr), isInTechnicianMode);

            object processData = new
            {
                OccuredAtMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Mode = modeStr,
                OutcomeReason = outcomeReason,
                TechnicianMode = isInTechnicianMode,
                TechnicianId = Core.GetCore().State.GetTechnicianModeSession().Id,
                ProcessId = e.ProcessInfo.ProcessId,
                ProcessName = e.ProcessInfo.ProcessName,

                FilePath = e.ProcessInfo.File.FilePath,
                FileHash = e.ProcessInfo.File.FileHash,

                ImpersonationLevel = e.ProcessInfo.ImpersonationLevel,
                ActorName = e.ProcessInfo.ActorName,
                PublisherCertInfo = e.ProcessInfo.PublisherCertInfo,

                OwnerName = e.ProcessInfo.OwnerName,
                OwnerIsBuiltinAdministratorsSid = e.ProcessInfo.OwnerIsBuiltinAdministratorsSid,
                OwnerIsAccountDomainAdminsSid = e.ProcessInfo.OwnerIsAccountDomainAdminsSid,
                OwnerIsLocalSystemSid = e.ProcessInfo.OwnerIsLocalSystemSid,

                WindowsUserName = e.ProcessInfo.WindowsUserName,
                WindowsUserIsBuiltinAdministratorsSid = e.ProcessInfo.WindowsUserIsBuiltinAdministratorsSid,
                WindowsUserIsAccountDomainAdminsSid = e.ProcessInfo.WindowsUserIsAccountDomainAdminsSid,
                WindowsUserIsLocalSystemSid = e.ProcessInfo.WindowsUserIsLocalSystemSid,

                FileName = e.ProcessInfo.File.FileName,

                CommandLine = e.CommandLine,
                Parent = parentData,

                MatchedRule = results.RuleThatApplied
            };

            var dataForAPI = new
            {
                Type = "PROCESS_CREATION",
                Outcome = outcome,
                Data = processData
            };

            var json = JsonConvert.SerializeObject(dataForAPI);
            // The dedupe dictionary is passed in so the library can record composite keys of
            // events already sent.
            bool shouldSendToApi = Lib.ProcessBlocker.ShouldEventBeSentToApi(e, results, _compositKeysOfEventsThatHaveBeenSent);

            try
            {
                // Its own try/catch, because WindowsLogEventProcessCreation does not catch
                // internally.
                WindowsLogEventProcessCreation(e, modeStr, results.ActionToBeTaken.ToString(), GetOutcomeReason(results.RuleThatApplied, AutoBlockerExecutionMode.Parse(modeStr), isInTechnicianMode));
            }
            catch (Exception e2)
            {
                OnShowOnForm?.Invoke(this, Environment.NewLine + "Error on process creation event log: " + e2.Message + Environment.NewLine);
            }



            OnShowOnForm?.Invoke(this, Environment.NewLine + "*** Process Creation! Windows Log generated ***" + Environment.NewLine);

            // With no matching rule, only the creation log and the generic form message are
            // produced before the API step.
            if (results.RuleThatApplied != null)
            {
                if (shouldSendToApi)
                {
                    OnShowOnForm?.Invoke(this, GetActionTakenMessage(e, outcome, results.RuleThatApplied, json));
                }
                else
                {
                    OnShowOnForm?.Invoke(this, $"{e.ProcessInfo.File.FilePath}. Do not Send event" + System.Environment.NewLine + System.Environment.NewLine);
                }

                // A Block action with a rule gets the blocked-process log; an Allow with a rule
                // gets the matched-rule log.
                if (results.ActionToBeTaken == ActionToBeTaken.Allow)
                {
                    WindowsLogEventMatchedRule(e, modeStr, results.ActionToBeTaken.ToString(), outcomeReason, results.RuleThatApplied.Id);
                }
                else if (results.ActionToBeTaken == ActionToBeTaken.Block)
                {
                    WindowsLogEventProcessBlocked(e, modeStr, results.ActionToBeTaken.ToString(), outcomeReason, results.RuleThatApplied.Id);
                }

                OnShowOnForm?.Invoke(this, "*** Matched rule! Windows Log generated ***" + System.Environment.NewLine);
            }

            if (shouldSendToApi)
            {
                Core.GetCore().AutoBlockerGateway.SendEvent(json);
            }
        }

        private static void SendToastMessageBlocked(int? processId, string ProcessName)
        {
        }

        /// <summary>
        /// Builds a blocked-process payload from the child and parent file data plus the current
        /// technician flag and writes it through EventLogging. A null rule id becomes an empty
        /// string, and failures go to the form instead of the caller.
        /// </summary>
        private static void WindowsLogEventProcessBlocked(ProcessCreationEvent e, string executionType, string Outcome, string OutcomeReason, string ruleId)
        {
            try
            {
                var targetFileInfo = new AutoBlockerProcessBlockedPayload.ProcessBlockedProcessData(
                    e.ProcessInfo.File.FilePath,
                    e.ProcessInfo.File.FileName,
                    e.ProcessInfo.File.FileHash.MD5, e.ProcessInfo.File.FileHash.SHA256);
                var parentFileInfo = new AutoBlockerProcessBlockedPayload.ProcessBlockedProcessData(
                    e.ParentProcessInfo.File.FilePath,
                    e.ParentProcessInfo.File.FileName,
                    e.ParentProcessInfo.File.FileHash.MD5, e.ParentProcessInfo.File.FileHash.SHA256);

                var WindowsUsername = e.ProcessInfo.WindowsUserName;
                var isInTechnicianMode = Core.GetCore().State.GetTechnicianMode();
                var CommandLine = e.CommandLine;

                var auditMessage = new AutoBlockerProcessBlockedPayload(
                    new AutoBlockerProcessBlockedPayload.ProcessBlockedPayloadData(targetFileInfo, parentFileInfo, executionType, Outcome, OutcomeReason, WindowsUsername, isInTechnicianMode, CommandLine),
                    "8005"
                );
                auditMessage.Data.MatchedRuleId = ruleId == null ? "" : ruleId;

                Core.GetCore().EventLogging.ProcessBlocked(auditMessage);
            }
            catch (Exception e2)
            {
                Core.GetCore().ProcessBlocker.OnShowOnForm?.Invoke(Core.GetCore().ProcessBlocker, "*** Error WindowsLogEventProcessBlocked***" + e2.Message + Environment.NewLine + Environment.NewLine);
            }
        }
        // product actions - what to do when a process is created
        // 8001 - process creation
        private static void WindowsLogEventProcessCreation(ProcessCreationEvent e, string executionType, string Outcome, string OutcomeReason)
        {

            // Reads ParentProcessInfo.File fields directly, so missing parent data throws up to
            // SendEvent's catch.
            var targetFileInfo = new ProcessCreationPayload.ProcessCreationProcessData(
                e.ProcessInfo.File.FilePath,
                e.ProcessInfo.File.FileName,
                e.ProcessInfo.File.FileHash.MD5, e.ProcessInfo.File.FileHash.SHA256);
            var parentFileInfo = new ProcessCreationPayload.ProcessCreationProcessData(
                e.ParentProcessInfo.File.FilePath,
                e.ParentProcessInfo.File.FileName,
                e.ParentProcessInfo.File.FileHash.MD5, e.ParentProcessInfo.File.FileHash.SHA256);

            var WindowsUsername = e.ProcessInfo.WindowsUserName;
            var isInTechnicianMode = Core.GetCore().State.GetTechnicianMode();
            var CommandLine = e.CommandLine;

            var auditMessage = new ProcessCreationPayload(
                new ProcessCreationPayload.ProcessCreationPayloadData(targetFileInfo, parentFileInfo, executionType, Outcome, OutcomeReason, WindowsUsername, isInTechnicianMode, CommandLine),
                "8001"
            );

            Core.GetCore().EventLogging.ProcessCreation(auditMessage);
        }

        /// <summary>
        /// Same construction as the blocked-process logger, using the matched-rule payload and
        /// logging call; errors are shown on the form instead of rethrown.
        /// </summary>
        private static void WindowsLogEventMatchedRule(ProcessCreationEvent e, string executionType, string Outcome, string OutcomeReason, string ruleId)
        {
            try
            {
                var targetFileInfo = new AutoBlockerMatchedRulePayload.ProcessData(
                e.ProcessInfo.File.FilePath,
                e.ProcessInfo.File.FileName,
                e.ProcessInfo.File.FileHash.MD5, e.ProcessInfo.File.FileHash.SHA256);
                var parentFileInfo = new AutoBlockerMatchedRulePayload.ProcessData
                (
                    e.ParentProcessInfo.File.FilePath,
                    e.ParentProcessInfo.File.FileName,
                    e.ParentProcessInfo.File.FileHash.MD5, e.ParentProcessInfo.File.FileHash.SHA256
                );

                var WindowsUsername = e.ProcessInfo.WindowsUserName;
                var isInTechnicianMode = Core.GetCore().State.GetTechnicianMode();
                var CommandLine = e.CommandLine;

                var auditMessage = new AutoBlockerMatchedRulePayload(
                    new AutoBlockerMatchedRulePayload.AutoBlockerMatchedRulePayloadData(targetFileInfo, parentFileInfo, executionType, Outcome, OutcomeReason, WindowsUsername, isInTechnicianMode, CommandLine),
                    "8004"
                );

                auditMessage.Data.MatchedRuleId = ruleId == null ? "" : ruleId;

                Core.GetCore().EventLogging.MatchedRule(auditMessage);
            }
            catch (Exception e2)
            {
                Core.GetCore().ProcessBlocker.OnShowOnForm?.Invoke(Core.GetCore().ProcessBlocker, "*** Error WindowsLogEventMatchedRule***" + e2.Message + Environment.NewLine + Environment.NewLine);
            }
        }

        private static Dictionary<string, DateTime> _processWithoutRules = new Dictionary<string, DateTime>();
        private static Dictionary<string, DateTime> _processWithRule = new Dictionary<string, DateTime>();
        private static bool IsProcessAlreadyReportedTodayAndHaveRule(string filePath)
        {
            // has not been waiting a day
            if (!_processWithRule.ContainsKey(filePath))
            {
                _processWithRule.Add(filePath, System.DateTime.Now);
                return false;
            }
            if (!IsProcessReportedToday(filePath, _processWithRule))
            {
                _processWithRule[filePath] = System.DateTime.Now;
                return false;
            }
            return true;
        }

        // PROBLEM: impacts performance because we iterate dictionary all the time
        // instead of just looking up by key
        private static bool IsProcessReportedToday(string filePath, Dictionary<string, DateTime> processDictionary)
        {
            DateTime today = System.DateTime.Today;

            return processDictionary.Any(process => { return process.Key == filePath && process.Value.Date == today; });
        }

        private static bool IsProcessAlreadyReportedAndNotHaveRule(string filePath)
        {
            if (!_processWithoutRules.ContainsKey(filePath))
            {
                _processWithoutRules.Add(filePath, System.DateTime.Now);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a lower-case "allowed"/"blocked", or "wouldHaveBlocked" when a Block was not
        /// enforced. Audit+Block gives "wouldHaveBlocked", Live+technician+Block gives
        /// "wouldHaveBlocked", Live+Block gives "blocked", and Audit+Allow gives "allowed".
        /// </summary>
        private string GetOutcome(ActionToBeTaken action, AutoBlockerExecutionMode mode, bool isInTechnicianMode)
        {
            var outcome = "";
            var wouldHave = "";

            // Uses the non-short-circuit &, which on two bools gives the same truth value as &&.
            if (mode == AutoBlockerExecutionMode.Audit || (mode == AutoBlockerExecutionMode.Live & isInTechnicianMode))
            {
                if (action == ActionToBeTaken.Block)
                {
                    wouldHave = "wouldHave";
                }
            }

            outcome = action == ActionToBeTaken.Allow
                            ? "Allowed"
                            : "Blocked";

            // wouldHave is not in version v0.0.23
            // to avoid disrupting current clients with the
            // change while the backend admin is not ready
            // we will mark outcome as audit
            if (wouldHave == "")
            {
                // Lower-casing applies only when no "wouldHave" prefix is added, so the prefixed
                // form keeps its capital B.
                outcome = outcome.ToLower();
            }

            return wouldHave + outcome;
        }



        /// <summary>
        /// Checks in a fixed order: audit mode first, then technician mode, then whether a rule
        /// matched. So audit with a matching rule reports "inAuditMode", not "matchingRuleFound".
        /// </summary>
        private string GetOutcomeReason(AutoBlockerRule ruleThatApplied, AutoBlockerExecutionMode autoBlockerMode, bool isInTechnicianMode)
        {
            if (autoBlockerMode == AutoBlockerExecutionMode.Audit)
            {
                return "inAuditMode";
            }

            if (isInTechnicianMode)
            {
                return "inTechnicianMode";
            }

            if (ruleThatApplied != null)
            {
                return "matchingRuleFound";
            }

            return "matchingRuleNotFound";
        }
    }
}
