using RalraRio.Adapters.FilterDriver;
using RalraRio.Helpers;
using QuaroMex.Entities;
using System;
using System.Collections.Generic;

namespace RalraRio
{
    /// <summary>
    /// Contract for the component that drives the kernel filter, holds the blocking rules and
    /// decides per new process whether to block or allow.
    /// </summary>
    public interface IWatcherProcess : IDisposable
    {
        /// <summary>
        /// Long key.
        /// </summary>
        string longKey { get; set; }

        /// <summary>
        /// Session GUID link of the agent that commands this service. This id is send always in all server calls
        /// </summary>
        string guid { get; set; }

        /// <summary>
        /// Text of the last install failure, read alongside driverInstalled.
        /// </summary>
        string installingError { get; set; }

        bool driverInstalled { get; set;  }

        /// <summary>
        /// Last log for debug actions.
        /// </summary>
        string lastLog { get; set; }

        /// <summary>
        /// <c>true</c> when the filter driver is working; <c>false</c> otherwise.
        /// </summary>
        bool isActive { get; }

        /// <summary>
        /// Gets or sets a value indicating whether serialize events.
        /// </summary>
        bool serializeEvents { get; set; }

        /// <summary>
        /// The current rules/processes filtered.
        /// </summary>
        List<AutoBlockerRule> Rules { get; set; }
        /// <summary>
        /// Rule currently chosen from Rules; not guaranteed to be an element of that list.
        /// </summary>
        AutoBlockerRule selectedRule { get; set; }

        /// <summary>
        /// Something happend in the class.
        /// </summary>
        event Action NewLogEvent;

        /// <summary>
        /// Initializes the watcher process.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Starts the filter monitoring the processes previously loaded.
        /// </summary>
        /// <param name="altitud">Priority in the access.</param>
        void StartFilter(int altitud);

        /// <summary>
        /// Ask for the current status of the filter driver.
        /// </summary>
        /// <returns><c>true</c> if the filter driver is running and monitoring events; <c>false</c> otherwise.</returns>
        bool GetDriverStatus();

        /// <summary>
        /// Expected before StartFilter, which monitors only processes already loaded.
        /// </summary>
        void CreateFilter();

        bool Install(string FileName);

        bool Uninstall(string FileName);

        /// <summary>
        /// Handler for the driver's process creation callback; it runs while the new process waits
        /// for the decision.
        /// </summary>
        void OnProcessCreation(object sender, callback.CBFSFilter.CbprocessProcessCreationEventArgs e);

        /// <summary>
        /// Gets information about a Windows process by process ID.
        /// </summary>
        AutoBlockerRuleProcessInfo GetProcessInfo(int ProcessId);

        /// <summary>
        /// Replaces the filtered rule set; ReloadFilter pushes changes to the kernel driver.
        /// </summary>
        void LoadFilteredProcesses(List<AutoBlockerRule> processes, string processFile);

        /// <summary>
        /// Stops the filter.
        /// </summary>
        void StopFilter();

        /// <summary>
        /// Tells the kernel driver to start monitoring all processes with the specified (base) name.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="includeChildren">Block children processes.</param>
        void AddFilteredProcessByName(string processName, bool includeChildren);

        /// <summary>
        /// Maps one driver event to Allow or Block using the loaded rules.
        /// </summary>
        WatcherProcessAction DetermineAction(FilterDriverEvent filterDriverEvent);

        /// <summary>
        /// Applies the filter.
        /// </summary>
        void ApplyFilters();

        /// <summary>
        /// Forces the kernel driver to update the process list currently being monitored.
        /// </summary>
        void ReloadFilter();

        /// <summary>
        /// Call after settings change so the mode of acting on matches follows them.
        /// </summary>
        void UpdateExecutionType();
    }
}
