using callback.CBFSFilter;
using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RalraRio.Adapters.FilterDriver
{
    /// <summary>
    /// Adapter over the process filter of the CBFS Filter driver. The driver reports creations of
    /// processes whose file name is monitored and applies the Action the handler sets, if the
    /// handler decides within DecisionTimeoutMilliseconds; a later decision is not applied and the
    /// process runs.
    /// </summary>
    internal class CBFSFilterDriver : FilterDriverBase, IPort
    {
        internal int DecisionTimeoutMilliseconds = 10000;

        private readonly CBProcess _driver = new CBProcess();

        private EventHandler<FilterDriverProcessCreationEvent> _onProcessCreation;

        internal override event EventHandler<FilterDriverError> OnError;

        internal override event EventHandler<ProcessCreationEvent> OnProcessCreation;

        public event EventHandler<FilterDriverProcessCreationEvent> OnProcessCreationTimedOut;

        public event EventHandler<ActivityEvent> OnActivity;

        event EventHandler<FilterDriverProcessCreationEvent> IPort.OnProcessCreation
        {
            add { _onProcessCreation += value; }
            remove { _onProcessCreation -= value; }
        }

        event EventHandler<FilterDriverError> IPort.OnError
        {
            add { OnError += value; }
            remove { OnError -= value; }
        }

        internal CBFSFilterDriver()
        {
            _driver.OnProcessCreation += Driver_OnProcessCreation;
        }

        internal override FilterDriverStatus Install() => GetStatus();

        internal override FilterDriverStatus Uninstall() => GetStatus();

        public FilterDriverStatus GetStatus() => _driver.Active ? FilterDriverStatus.Running : FilterDriverStatus.Idle;

        internal override void Stop()
        {
            _driver.StopFilter();
            OnActivity?.Invoke(this, new ActivityEvent() { Message = "Filter driver stopped" });
        }

        /// <summary>
        /// The driver starts filtering with the first file name to monitor.
        /// </summary>
        internal override void AddFileNameToMonitor(string fileName)
        {
            base.AddFileNameToMonitor(fileName);
            _driver.AddFilteredProcessByName(fileName);
            _driver.StartFilter();
            OnActivity?.Invoke(this, new ActivityEvent() { Message = "Monitoring " + fileName });
        }

        internal override void RemoveFileNameToMonitor(string fileName)
        {
            base.RemoveFileNameToMonitor(fileName);
            _driver.DeleteFilteredProcessByName(fileName);
            OnActivity?.Invoke(this, new ActivityEvent() { Message = "No longer monitoring " + fileName });
        }

        FilterDriverStatus IPort.Install() => Install();

        FilterDriverStatus IPort.Uninstall() => Uninstall();

        void IPort.Stop() => Stop();

        void IPort.AddFileNameToMonitor(string fileName) => AddFileNameToMonitor(fileName);

        List<string> IPort.GetFileNamesBeingMonitor() => GetFileNamesBeingMonitor();

        void IPort.RemoveFileNameToMonitor(string fileName) => RemoveFileNameToMonitor(fileName);

        private void Driver_OnProcessCreation(object sender, CbprocessProcessCreationEventArgs e)
        {
            var processCreation = new FilterDriverProcessCreationEvent()
            {
                ProcessId = e.ProcessId,
                ParentProcessId = e.ParentProcessId,
                ProcessFileName = Path.GetFileName(e.ProcessName),
                ProcessFullPath = e.ProcessName,
                CommandLine = e.CommandLine,
                Action = ActionToBeTaken.Allow
            };

            try
            {
                if (!Task.Run(() => _onProcessCreation?.Invoke(this, processCreation)).Wait(DecisionTimeoutMilliseconds))
                {
                    OnProcessCreationTimedOut?.Invoke(this, processCreation);
                    return;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new FilterDriverError() { ErrorCode = ex.HResult, Description = ex.GetBaseException().Message });
                return;
            }

            e.ResultCode = (int)(processCreation.Action == ActionToBeTaken.Block ? WatcherProcessAction.Block : WatcherProcessAction.Allow);
        }
    }
}
