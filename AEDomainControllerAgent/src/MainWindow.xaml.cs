/*
 * Runs the agent's hidden window, which processes commands dropped as a file in the temp directory
 * and strips timed group grants. The constructor starts the shared Core log, hands
 * ScheduleGrantRemoval to the domain controller, starts watching for the command file, and then
 * starts the sweep timer. Each command is read from the file, dispatched to a
 * Core.DomainController method by name, and the file is then deleted. Grant removal happens two
 * ways: a delayed task per grant and a sweep every minute. Two interlocked flags stop each of
 * these jobs from running concurrently with itself.
 */
using AEDomainControllerAgent.Entities;
using AEDomainControllerAgent.Lib;
using QuaroMex.Entities;
using AEDomainControllerAgent.Properties;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;

namespace AEDomainControllerAgent
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so it is resolved once per process; the watcher below monitors this directory.
        /// </summary>
        private static string tempPath = QuaroMex.Lib.ApplicationPaths.GetTempDirectory();
        private FileSystemWatcher _domainControllerActionWatcher = new FileSystemWatcher();

        private System.Timers.Timer _groupRemovalSweepTimer;

        // Guards the periodic sweep so overlapping ticks cannot run
        // concurrently.
        private int _sweepRunning = 0;

        // Guards the command handler so repeated change events for one
        // command file cannot run it concurrently.
        private int _actionRunning = 0;

        // Local accessor to Core singleton
        private Core core;

        public MainWindow()
        {
            InitializeComponent();
            // The window is hidden straight after it is built, so the agent runs with no visible
            // UI.
            Hide();

            core = Core.GetCore();
            // The log is started before the delegate, watcher and timer are set up, because every
            // later path writes to it.
            core.DomainControllerLog.Start();

            // Route scheduled grant removals through this window's delayed task.
            core.DomainController.ScheduleGrantRemoval = ScheduleGrantRemoval;

            // A new FileSystemWatcher has an empty Path, so this block configures the watcher only
            // on its first setup.
            if (_domainControllerActionWatcher.Path == "")
            {
                _domainControllerActionWatcher.Path = tempPath;
                _domainControllerActionWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
                                                                                       | NotifyFilters.FileName
                                                                                       | NotifyFilters.DirectoryName;

                // Only Changed events for this one file name are handled, so creating, renaming or
                // deleting it does not call the handler.
                _domainControllerActionWatcher.Filter = "domainControllerAction.txt";
                _domainControllerActionWatcher.Changed += new FileSystemEventHandler(OnDomainControllerActionFileChanged);
                _domainControllerActionWatcher.EnableRaisingEvents = true;
            }

            StartGroupRemovalSweepTimer();
        }

        private async void OnDomainControllerActionFileChanged(object sender, FileSystemEventArgs e)
        {            
            
            // CompareExchange sets the flag to 1 only when it is 0. Any extra Changed events
            // raised by a single write return here while a command is still being handled.
            if (Interlocked.CompareExchange(ref _actionRunning, 1, 0) != 0)
            {
                return;
            }

            // Waits 500 ms before reading the file, and blocks the event thread rather than
            // awaiting.
            System.Threading.Thread.Sleep(500);
      
            try
            {
                core.DomainControllerLog.WriteLine("Command received");

                var payload = DomainControllerAgentActionPayload.ReadFromFile(e.FullPath);

                core.DomainControllerLog.WriteLine("Command decoded as: " + payload.Command);

                // An unknown command matches no case and does nothing, but the file is still
                // deleted below. getDomainControllerGuid only logs.
                switch (payload.Command)
                {
                    case "getDomainControllerGuid":
                        core.DomainControllerLog.WriteLine("getDomainControllerGuid command recognized");
                        // Do nothing action from here.
                    break;

                    case "createUser":
                            core.DomainControllerLog.WriteLine("createUser command recognized");
                            // Because this is awaited, the flag stays set until user processing
                            // has finished.
                            await core.DomainController.HandleAuthenticatedProcessingRequests();
                        break;

                    case "changePassword":
                            core.DomainControllerLog.WriteLine("changePassword command recognized");
                            core.DomainController.ChangeUserPassword();
                        break;

                    case "deleteUser":
                            core.DomainControllerLog.WriteLine("deleteUser command recognized");
                            core.DomainController.DeleteUser();
                        break;
                }

                // The file is deleted only on success. If an exception is thrown, it is left in
                // place and the error is only logged.
                core.DomainControllerLog.WriteLine("Command file to be deleted");

                // Delete the file.
                File.Delete(e.FullPath);

                // The finally block still runs after this return, so the flag is always cleared.
                return;
            }

            catch (Exception Ex)
            {
                core.DomainControllerLog.WriteLine("Error when receiving command.");
                core.DomainControllerLog.WriteLine("Error: " + Ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _actionRunning, 0);
            }

        }

        // Start the periodic removal sweep. It complements the per-grant
        // delayed removal. It runs once at start-up and then every minute.
        private void StartGroupRemovalSweepTimer()
        {
            core.DomainControllerLog.WriteTitleLine("StartGroupRemovalSweepTimer");

            // The first sweep runs on the thread pool, so the constructor does not wait for it.
            _ = Task.Run(() => RunGroupRemovalSweepIfIdle());

            // 60000 ms is the one-minute interval.
            _groupRemovalSweepTimer = new System.Timers.Timer(60000);
            _groupRemovalSweepTimer.AutoReset = true;
            // Elapsed is raised on the thread pool. A sweep that takes longer than 60 s could
            // overlap the next tick, which is what the flag in RunGroupRemovalSweepIfIdle
            // prevents.
            _groupRemovalSweepTimer.Elapsed += (object sender, ElapsedEventArgs e) => RunGroupRemovalSweepIfIdle();
            _groupRemovalSweepTimer.Start();
        }

        // Schedule the per-grant removal task. After the delay it strips the
        // grant unless a newer one superseded it, then runs a sweep.
        private void ScheduleGrantRemoval(string username, int generation)
        {
            // The task is fire-and-forget. The delay is in whole seconds, so a constant of 300
            // would give 300000 ms.
            _ = Task.Run(async () =>
            {
                await Task.Delay(DomainController.REMOVE_GROUPS_DELAY_SECONDS * 1000);

                try
                {
                    // The generation captured at scheduling time is passed through so
                    // RunGrantRemoval can tell a superseded grant apart. Failures are only logged
                    // and never reach the caller.
                    core.DomainController.RunGrantRemoval(username, generation);
                }
                catch (Exception Ex)
                {
                    core.DomainControllerLog.WriteLine("Error during JIT grant removal.");
                    core.DomainControllerLog.WriteLine("Error: " + Ex.Message);
                }
            });
        }

        // Run one sweep unless one is already running, so
        // overlapping timer ticks never sweep concurrently.
        private void RunGroupRemovalSweepIfIdle()
        {
            // If a sweep is already in progress, this tick is skipped and logged rather than
            // queued.
            if (Interlocked.CompareExchange(ref _sweepRunning, 1, 0) != 0)
            {
                core.DomainControllerLog.WriteLine("JIT removal sweep already running; skipping");
                return;
            }

            try
            {
                core.DomainController.RunGroupRemovalSweep();
            }
            catch (Exception Ex)
            {
                core.DomainControllerLog.WriteLine("Error during JIT removal sweep.");
                core.DomainControllerLog.WriteLine("Error: " + Ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _sweepRunning, 0);
            }
        }
    }
}
