/*
 * Abstract base for filter-driver adapters: subclasses implement install, uninstall and stop and
 * raise error and process-creation events, while the base keeps a list of monitored file names
 * that subclasses read directly.
 */
using System;
using System.Collections.Generic;

namespace RalraRio.Adapters.FilterDriver
{
    internal abstract class FilterDriverBase
    {
        /// <summary>
        /// Duplicates are allowed, since adding does not check for an existing entry.
        /// </summary>
        protected List<string> _fileNamesBeingMonitor = new List<string>();

        internal abstract event EventHandler<FilterDriverError> OnError;

        internal abstract event EventHandler<ProcessCreationEvent> OnProcessCreation;

        internal abstract FilterDriverStatus Install();

        internal abstract FilterDriverStatus Uninstall();

        internal abstract void Stop();

        internal virtual void AddFileNameToMonitor(string fileName)
        {
            this._fileNamesBeingMonitor.Add(fileName);
        }

        internal virtual List<string> GetFileNamesBeingMonitor()
        {
            // Returns the live list rather than a copy, so caller edits change the monitored set.
            return this._fileNamesBeingMonitor;
        }

        internal virtual void RemoveFileNameToMonitor(string fileName)
        {
            // List.Remove drops only the first matching entry and does nothing if the name is
            // absent.
            this._fileNamesBeingMonitor.Remove(fileName);
        }
    }
}
