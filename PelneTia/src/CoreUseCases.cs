/*
 * Groups the application's use-case objects and defines the callback bundles and request objects
 * they work with. CoreUseCases only holds the launcher, overlay and ticketing use cases handed to
 * its constructor. The two UiBindings classes are sets of settable delegates through which UI code
 * is reached, and each delegate is null until something assigns it. TicketingUseCases forwards
 * every call either to the injected State (the show-all-companies flag) or to
 * TechnicianModeSessions (ticket lookups, time tracking and notes), unpacking StartTimeRequest and
 * StopTimeRequest into positional arguments on the way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;
using PelneTia.Lib.Common;
using QuaroMex.Entities;
using QuaroMex.Lib;

namespace PelneTia
{
  public class CoreUseCases
  {
    public LauncherUseCases Launcher { get; private set; }
    public OverlayUseCases Overlay { get; private set; }
    public TicketingUseCases Ticketing { get; private set; }

    /// <summary>
    /// The setters are private, so the three use cases are fixed once this constructor has run;
    /// nothing here checks for null, so a null argument is stored as given.
    /// </summary>
    public CoreUseCases(
      LauncherUseCases launcherUseCases,
      OverlayUseCases overlayUseCases,
      TicketingUseCases ticketingUseCases)
    {
      Launcher = launcherUseCases;
      Overlay = overlayUseCases;
      Ticketing = ticketingUseCases;
    }
  }

  public class LauncherUiBindings
  {
    public Action ShowLoading { get; set; }
    public Action<byte[]> ShowQrPanel { get; set; }
    /// <summary>
    /// Takes a byte payload and a predicate over user-entered text, and returns an awaitable bool
    /// decided by whatever handler is assigned.
    /// </summary>
    public Func<byte[], Func<string, bool>, System.Threading.Tasks.Task<bool>> ShowOfflineChallengeAsync { get; set; }
    public Action ShowErrorCannotCreateSession { get; set; }
    public Action HideHost { get; set; }
    public Action ShowHost { get; set; }
    /// <summary>
    /// Returns the OverlayCloseAction chosen while the modal was open, so the caller can tell how
    /// the overlay was dismissed.
    /// </summary>
    public Func<QuaroMex.Entities.TechnicianModeSession, OverlayCloseAction> ShowOverlayModal { get; set; }
    public Action<int> RequestShutdown { get; set; }
    public Action ShowRequestDenied { get; set; }
  }

  public class OverlayUiBindings
  {
    public Action<OverlayPresentationState> ApplyOverlayPresentationState { get; set; }
    /// <summary>
    /// Receives the ticketing configuration and a callback to invoke with an updated session, and
    /// returns a bool result to the caller.
    /// </summary>
    public Func<TicketingConfig, Action<TechnicianModeSession>, bool> ShowOverlayTicketingDialog { get; set; }
    public Action ShowOverlayAddNoteDialog { get; set; }
    public Func<bool> ShowOverlayStopTimeConfirmationDialog { get; set; }
    public Action StopOverlayRuntime { get; set; }
    public Action CloseOverlayWindow { get; set; }
    public Action<OverlayCloseAction> SetOverlayCloseAction { get; set; }
    public Action ShowTurnOffFailed { get; set; }
  }

  public class TicketingUseCases
  {
    private readonly State state;
    private readonly TechnicianModeSessions technicianModeSessions;

    public TicketingUseCases(State state, TechnicianModeSessions technicianModeSessions)
    {
      this.state = state;
      this.technicianModeSessions = technicianModeSessions;
    }

    /// <summary>
    /// The flag lives in the injected State rather than in this object, so any other holder of the
    /// same State sees the same value.
    /// </summary>
    public bool GetShowTicketsForAllCompanies()
    {
      return state.GetShowTicketsForAllCompanies();
    }

    public void SetShowTicketsForAllCompanies(bool value)
    {
      state.SetShowTicketsForAllCompanies(value);
    }

    public System.Threading.Tasks.Task<List<TicketGroup>> GetTicketGroups()
    {
      return technicianModeSessions.GetTicketGroups();
    }

    public System.Threading.Tasks.Task<TimeEntry> GetLastTimeEntry()
    {
      return technicianModeSessions.GetLastTimeEntry();
    }

    public System.Threading.Tasks.Task<List<TicketType>> GetTicketTypes(string groupId)
    {
      return technicianModeSessions.GetTicketTypes(groupId);
    }

    public System.Threading.Tasks.Task<List<TicketStatus>> GetTicketStatuses(string groupId)
    {
      return technicianModeSessions.GetTicketStatuses(groupId);
    }

    public System.Threading.Tasks.Task<List<TicketAgreement>> GetAgreements()
    {
      return technicianModeSessions.GetAgreements();
    }

    public System.Threading.Tasks.Task<List<TicketTeam>> GetTeams(string groupId)
    {
      return technicianModeSessions.GetTeams(groupId);
    }

    /// <summary>
    /// skip is passed through unchanged; how paging is applied is decided by
    /// TechnicianModeSessions.
    /// </summary>
    public System.Threading.Tasks.Task<TicketsPaginationResponse> GetTickets(string groupId, bool showTicketsForAllCompanies, int skip)
    {
      return technicianModeSessions.GetTickets(groupId, showTicketsForAllCompanies, skip);
    }

    public System.Threading.Tasks.Task<TechnicianModeSession> StartTime(StartTimeRequest request)
    {
      // A null request becomes an empty one, so every argument passed on is null instead of this
      // line throwing.
      var safeRequest = request ?? new StartTimeRequest();
      // Arguments are positional and most of them are strings, so reordering them here would
      // silently swap ids without a compile error.
      return technicianModeSessions.StartTime(
        safeRequest.TicketGroupId,
        safeRequest.TicketTypeId,
        safeRequest.TicketStatusId,
        safeRequest.TicketId,
        safeRequest.AgreementId,
        safeRequest.TeamId,
        safeRequest.TicketSubject,
        safeRequest.LastTimeEntry,
        safeRequest.TimeEntryNotes);
    }

    public System.Threading.Tasks.Task<TechnicianModeSession> StopTime(StopTimeRequest request)
    {
      // Same null handling as StartTime: a missing request forwards three null values.
      var safeRequest = request ?? new StopTimeRequest();
      return technicianModeSessions.StopTime(
        safeRequest.TicketStatusId,
        safeRequest.TicketSubject,
        safeRequest.TimeEntryNotes);
    }

    public System.Threading.Tasks.Task<TechnicianModeSession> CreateNote(string text, bool isPrivate)
    {
      return technicianModeSessions.CreateNote(text, isPrivate);
    }
  }

  public class StartTimeRequest
  {
    public string TicketGroupId { get; set; }
    public string TicketTypeId { get; set; }
    public string TicketStatusId { get; set; }
    public string TicketId { get; set; }
    public string AgreementId { get; set; }
    public string TeamId { get; set; }
    public string TicketSubject { get; set; }
    public PelneTia.Lib.Common.TimeEntry LastTimeEntry { get; set; }
    public string TimeEntryNotes { get; set; }
  }

  public class StopTimeRequest
  {
    public string TicketStatusId { get; set; }
    public string TicketSubject { get; set; }
    public string TimeEntryNotes { get; set; }
  }
}
