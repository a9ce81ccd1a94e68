/*
 * Defines a filter-driver port that installs, uninstalls and reports the driver's status, stops
 * it, and keeps a list of monitored file names. It raises events for process creation, errors,
 * timed-out creations and activity.
 */
using System;
using System.Collections.Generic;

namespace RalraRio.Adapters.FilterDriver
{
    public interface IPort
    {
        event EventHandler<FilterDriverProcessCreationEvent> OnProcessCreation;
        event EventHandler<FilterDriverError> OnError;
        event EventHandler<FilterDriverProcessCreationEvent> OnProcessCreationTimedOut;
        event EventHandler<ActivityEvent> OnActivity;

        FilterDriverStatus Install();
        FilterDriverStatus Uninstall();
        FilterDriverStatus GetStatus();

        void Stop();

        void AddFileNameToMonitor(string fileName);
        List<string> GetFileNamesBeingMonitor();
        void RemoveFileNameToMonitor(string fileName);
    }

    /// <summary>
    /// The value that Install, Uninstall and GetStatus report.
    /// </summary>
    public enum FilterDriverStatus
    {
        Uninstalled,
        RebootRequired,
        Idle,
        Running
    }

    public enum ActionToBeTaken
    {
        Allow,
        Block
    }
}
