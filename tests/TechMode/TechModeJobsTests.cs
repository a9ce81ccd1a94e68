using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelneTia;
using PelneTia.Lib.Common;
using QuaroMex.Entities;
using Xunit;
using static QuaroMex.Lib.State;

namespace Security.Tests.TechMode
{
    /// <summary>
    /// The technician-mode launcher's jobs (007), each through the use cases as CoreFactory builds
    /// them for App.OnStartup, with the windows' callbacks played by the test: against the agent's
    /// pipe and the stand-in API server.
    /// </summary>
    [Collection("AgentPipe")]
    public class TechModeJobsTests
    {
        /// <summary>
        /// The launcher window's part: records what is shown; the mobile app approves each QR code
        /// it is shown; each overlay is answered by the given function.
        /// </summary>
        static LauncherUiBindings Window(TechModeWorld world, Func<TechnicianModeSession, OverlayCloseAction> overlay, Action<int> exit,
            bool approve = true)
        {
            return new LauncherUiBindings
            {
                ShowQrPanel = png =>
                {
                    var id = (string)TechModeWorld.ReadQr(png)["sessionId"];
                    if (approve) world.Api("POST", "/stub/technician-mode-sessions/" + id + "/authenticate", new { technicianFullName = "Jane Doe" });
                },
                ShowOverlayModal = overlay,
                RequestShutdown = exit,
                ShowErrorCannotCreateSession = () => throw new Exception("cannot create session shown")
            };
        }

        [Fact]
        public void NonSystemStartAsksTheAgentToRelaunch()
        {
            using (var world = new TechModeWorld())
            {
                Directory.Delete(world.CommonDataPath);
                var launcher = Core.CreateForCurrentProcess().UseCases.Launcher;
                launcher.EnsureLocalAgentCommandInfrastructure();
                launcher.RequestTechnicianModeLauncherRelaunchFromNonSystemProcess();

                var line = File.ReadAllLines(Path.Combine(world.CommonDataPath, "launchTechnicianModeLauncher.txt")).Single();
                var request = JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line)));
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().SessionId, (int)request["sessionId"]);
            }
        }

        [Fact]
        public async Task StartWithOnlineApproval()
        {
            using (var world = new TechModeWorld())
            {
                var core = Core.CreateForCurrentProcess();
                TechnicianModeSession shown = null;
                int? exitCode = null;
                core.UseCases.Launcher.ConfigureUi(Window(world, s => { shown = s; return OverlayCloseAction.Exit; }, c => exitCode = c));

                await core.UseCases.Launcher.RunStartupAsync();

                Assert.Equal(("authenticated", "Jane Doe"), (shown.State, shown.TechnicianFullName));
                Assert.True(world.Authority.IsEnabled);
                Assert.Equal(shown.Id, world.Authority.Session.Id);
                Assert.Equal(new[] { "Tech Launcher (C217FA)" }, world.ChangedBy);
                Assert.Equal(ELEVATION_MODE.Live, world.ElevationMode(previous: true));
                Assert.True(File.Exists(Path.Combine(world.CommonDataPath, "sendStateRefresh.txt")));
                Assert.Equal(0, exitCode);
            }
        }

        [Fact]
        public async Task RequestApprovalPush()
        {
            using (var world = new TechModeWorld())
            {
                var core = Core.CreateForCurrentProcess();
                TechnicianModeSession shown = null;
                core.UseCases.Launcher.ConfigureUi(Window(world, s => { shown = s; return OverlayCloseAction.Exit; }, _ => { }, approve: false));

                // Returns while it polls the server for the QR code's session.
                var run = core.UseCases.Launcher.RunStartupAsync();
                var result = await core.UseCases.Launcher.RequestApprovalAsync();

                Assert.False(result.AlreadyAuthenticated);
                var session = (JObject)world.Api("GET", "/stub/technician-mode-sessions").Single();
                Assert.True((bool)session["approvalRequested"]);

                world.Api("POST", "/stub/technician-mode-sessions/" + session["id"] + "/approve", new { technicianFullName = "Jane Doe" });
                Assert.True((await core.UseCases.Launcher.RequestApprovalAsync()).AlreadyAuthenticated);
                await run;
                Assert.Equal((string)session["id"], shown.Id);
                Assert.True(world.Authority.IsEnabled);
            }
        }

        [Fact]
        public async Task OfflineApprovalByChallengeAndResponse()
        {
            using (var world = new TechModeWorld(online: false))
            {
                var core = Core.CreateForCurrentProcess();
                TechnicianModeSession shown = new TechnicianModeSession();
                bool? wrongAccepted = null;
                var bindings = Window(world, s => { shown = s; return OverlayCloseAction.Exit; }, _ => { });
                bindings.ShowOfflineChallengeAsync = (png, validate) =>
                {
                    var code = world.OpenChallenge(png);
                    wrongAccepted = validate(code == "ABCDEFGH" ? "HGFEDCBA" : "ABCDEFGH");
                    return Task.FromResult(validate(" " + code.ToLowerInvariant()));
                };
                core.UseCases.Launcher.ConfigureUi(bindings);

                await core.UseCases.Launcher.RunStartupAsync();

                Assert.False(wrongAccepted);
                Assert.Null(shown);
                Assert.True(world.Authority.IsEnabled);
                Assert.True(QuaroMex.Lib.TechnicianModeSessionPolicy.IsOfflineGrant(world.Authority.Session));
                Assert.Equal(new[] { "Offline Tech Launcher (E4D7B1)" }, world.ChangedBy);
            }
        }

        [Fact]
        public async Task BypassWhenNoApprovalIsNeeded()
        {
            using (var world = new TechModeWorld(authType: "off"))
            {
                var core = Core.CreateForCurrentProcess();
                TechnicianModeSession shown = new TechnicianModeSession();
                core.UseCases.Launcher.ConfigureUi(Window(world, s => { shown = s; return OverlayCloseAction.Exit; }, _ => { }));

                await core.UseCases.Launcher.RunStartupAsync();

                Assert.Null(shown);
                Assert.Equal((ELEVATION_MODE.TechnicianBypass, ELEVATION_MODE.Live), (world.ElevationMode(), world.ElevationMode(previous: true)));
                Assert.False(world.Authority.IsEnabled);
                Assert.Empty(world.Api("GET", "/stub/technician-mode-sessions"));
                Assert.True(File.Exists(Path.Combine(world.CommonDataPath, "sendStateRefresh.txt")));

                // Turning bypass off restores the mode it replaced.
                Assert.True(core.UseCases.Overlay.TurnOffTechnicianMode());
                Assert.Equal(ELEVATION_MODE.Live, world.ElevationMode());
            }
        }

        [Fact]
        public async Task OverlayAuthenticateExtendTurnOffAndAutoOff()
        {
            using (var world = new TechModeWorld(timeoutInterval: 60000))
            {
                var core = Core.CreateForCurrentProcess();
                var overlay = core.UseCases.Overlay;
                var closeAction = OverlayCloseAction.Exit;
                var closed = 0;
                overlay.ConfigureUi(new OverlayUiBindings { SetOverlayCloseAction = a => closeAction = a, CloseOverlayWindow = () => closed++ });
                var seen = new System.Collections.Generic.List<(string, bool)>();
                var steps = new Func<OverlayCloseAction>[]
                {
                    () => { overlay.HandleOverlayInteraction(OverlayInteractionIntent.Extend, false, null, null); return closeAction; },
                    () => { overlay.HandleOverlayInteraction(OverlayInteractionIntent.Authenticate, false, null, null); return closeAction; },
                    () =>
                    {
                        // Auto-off: the interval from the settings runs out, and the close turns the mode off.
                        var interval = overlay.GetResolvedOverlayTechnicianModeTimeoutIntervalMilliseconds();
                        Assert.True(overlay.ShouldTurnOffTechnicianModeAfterBackgroundTick(false, interval, interval));
                        Assert.False(overlay.HandleOverlayWindowClosing(false, OverlayCloseAction.Exit, false));
                        return OverlayCloseAction.Exit;
                    }
                };
                core.UseCases.Launcher.ConfigureUi(Window(world, s =>
                {
                    closeAction = OverlayCloseAction.Exit;
                    seen.Add((s.Id, world.Authority.IsEnabled));
                    return steps[seen.Count - 1]();
                }, _ => { }));

                // Technician mode is already on when the launcher starts.
                var first = (JObject)world.Api("POST", "/api/technicianModeSessions");
                world.Api("POST", "/stub/technician-mode-sessions/" + first["id"] + "/authenticate", new { technicianFullName = "Jane Doe" });
                Assert.True(world.Authority.Enable(new TechnicianModeGrant { ChangedBy = "test", Session = new TechnicianModeSession { Id = (string)first["id"] } }, default));

                await core.UseCases.Launcher.RunStartupAsync();

                Assert.Equal(3, seen.Count);
                Assert.Equal(((string)first["id"], true), seen[0]);
                Assert.True(seen[1].Item2 && seen[2].Item2 && seen[1].Item1 != seen[0].Item1 && seen[2].Item1 != seen[1].Item1);
                Assert.False(world.Authority.IsEnabled);
                Assert.Equal(2, closed);

                // Turn off from the overlay's button.
                world.Authority.SetEnabled(true, "test");
                overlay.HandleOverlayInteraction(OverlayInteractionIntent.TurnOff, false, null, null);
                Assert.False(world.Authority.IsEnabled);
                Assert.Equal(3, closed);
                Assert.Contains("Tech Launcher (099F60)", world.ChangedBy);
            }
        }

        /// <summary>
        /// A dialog's wait on the server, off the test's synchronization context.
        /// </summary>
        static T Sync<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// Runs the launcher to an authenticated overlay, with ticketing set up on the server.
        /// </summary>
        static async Task<(Core core, TechnicianModeSession session, TicketingConfig config)> StartTicketing(TechModeWorld world)
        {
            world.Api("PUT", "/stub/ticketing/config", new { enabled = true, ticketGroupAlias = "board", ticketSubjectAlias = "summary", defaultTicketSubject = "Maintenance", isStatusRequired = true });
            world.Api("POST", "/stub/ticketing/ticketGroups", new[] { new { id = "g1", name = "Service" } });
            world.Api("POST", "/stub/ticketing/ticketTypes", new[] { new { id = "t1", name = "Incident", ticketGroupId = "g1" } });
            world.Api("POST", "/stub/ticketing/ticketStatuses", new[] { new { id = "st1", name = "Open", ticketGroupId = "g1" }, new { id = "st2", name = "Closed", ticketGroupId = "g1" } });
            world.Api("POST", "/stub/ticketing/agreements", new[] { new { id = "a1", name = "Support" } });
            world.Api("POST", "/stub/ticketing/teams", new[] { new { id = "tm1", name = "Desk", ticketGroupId = "g1" } });
            world.Api("POST", "/stub/ticketing/tickets", new[] { new { id = "k1", displayId = "#1", title = "Printer", ticketGroupId = "g1", contactName = "Bob", ownerName = "Jane", createdAt = "1700000000000" } });

            var core = Core.CreateForCurrentProcess();
            TechnicianModeSession shown = null;
            core.UseCases.Launcher.ConfigureUi(Window(world, s => { shown = s; return OverlayCloseAction.Exit; }, _ => { }));
            await core.UseCases.Launcher.RunStartupAsync();

            // The overlay binds its session and reads the ticketing config.
            core.UseCases.Overlay.BindOverlaySessionId(shown.Id);
            var config = await core.UseCases.Overlay.GetOverlayTicketingConfigOrDisabledAsync();
            return (core, shown, config);
        }

        [Fact]
        public async Task StartTicketTime()
        {
            using (var world = new TechModeWorld())
            {
                var (core, session, config) = await StartTicketing(world);
                Assert.Equal((true, true, true, "board"), (config.Enabled, config.HasTicketGroups, config.HasAgreements, config.TicketGroupAlias));
                var display = core.UseCases.Overlay.ResolveOverlayDisplayState(session, true, ELEVATION_MODE.Live, true, config);
                Assert.True(display.ShowTicketingButton);

                // The ticketing dialog, as StartTicketingWindow loads and submits it.
                var ticketing = core.UseCases.Ticketing;
                TechnicianModeSession updated = null;
                core.UseCases.Overlay.ConfigureUi(new OverlayUiBindings
                {
                    ShowOverlayTicketingDialog = (cfg, timeStarted) =>
                    {
                        var group = Sync(ticketing.GetTicketGroups).Single();
                        var tickets = Sync(() => ticketing.GetTickets(group.Id, ticketing.GetShowTicketsForAllCompanies(), 0));
                        Assert.Equal((1, "Printer"), (tickets.TotalCount, tickets.Tickets.Single().Title));
                        Assert.Equal("t1", Sync(() => ticketing.GetTicketTypes(group.Id)).Single().Id);
                        Assert.Equal(2, Sync(() => ticketing.GetTicketStatuses(group.Id)).Count);
                        Assert.Equal("a1", Sync(ticketing.GetAgreements).Single().Id);
                        Assert.Equal("tm1", Sync(() => ticketing.GetTeams(group.Id)).Single().Id);
                        timeStarted(Sync(() => ticketing.StartTime(new StartTimeRequest
                        {
                            TicketGroupId = group.Id, TicketTypeId = "t1", TicketStatusId = "st1", TicketId = tickets.Tickets[0].Id,
                            AgreementId = "a1", TeamId = "tm1", TicketSubject = "Printer", TimeEntryNotes = "Started"
                        })));
                        return true;
                    }
                });
                core.UseCases.Overlay.HandleOverlayInteraction(OverlayInteractionIntent.OpenTicketingDialog, false, config, s => updated = s);

                Assert.Equal(("k1", "st1"), (updated.TicketingInfo.TicketId, updated.TicketingInfo.TicketStatusId));
                Assert.False(string.IsNullOrEmpty(updated.TicketingInfo.TimeStart));
                Assert.Null(updated.TicketingInfo.TimeEnd);
                var entry = (JObject)world.Api("GET", "/stub/time-entries").Single();
                Assert.Equal(("k1", "Started"), ((string)entry["ticketId"], (string)entry["notes"]));
                Assert.True(core.UseCases.Overlay.ResolveOverlayDisplayState(updated, true, ELEVATION_MODE.Live, true, config).ShouldSetupTicketingMode);
                Assert.Equal(entry["id"].ToString(), (await ticketing.GetLastTimeEntry()).Id);

                // A note to the running ticket (the overlay's Add Note).
                await ticketing.CreateNote("Replaced the toner", true);
                var note = world.Api("GET", "/stub/technician-mode-sessions").Single()["notes"].Single();
                Assert.Equal(("Replaced the toner", true, "k1"), ((string)note["text"], (bool)note["isPrivate"], (string)note["ticketId"]));

                // The "all companies" choice is kept in the agent's settings.
                ticketing.SetShowTicketsForAllCompanies(true);
                Assert.True(Core.CreateForCurrentProcess().UseCases.Ticketing.GetShowTicketsForAllCompanies());
            }
        }

        [Fact]
        public async Task StopTimeWithConfirmation()
        {
            using (var world = new TechModeWorld())
            {
                var (core, session, config) = await StartTicketing(world);
                var ticketing = core.UseCases.Ticketing;
                session.TicketingInfo = (await ticketing.StartTime(new StartTimeRequest { TicketGroupId = "g1", TicketStatusId = "st1", TicketSubject = "Printer" })).TicketingInfo;
                var overlay = core.UseCases.Overlay;
                var closed = false;
                TechnicianModeSession stopped = null;
                overlay.ConfigureUi(new OverlayUiBindings
                {
                    CloseOverlayWindow = () => closed = true,
                    // StopTimeConfirmationWindow: statuses, then stop; its caller then runs the confirmed command.
                    ShowOverlayStopTimeConfirmationDialog = () =>
                    {
                        Assert.True(overlay.CanOpenOverlayStopTimeConfirmation(session, config));
                        var status = Sync(() => ticketing.GetTicketStatuses(session.TicketingInfo.TicketGroupId)).Last();
                        stopped = Sync(() => ticketing.StopTime(new StopTimeRequest { TicketStatusId = status.Id, TicketSubject = "Printer fixed", TimeEntryNotes = "Done" }));
                        var command = overlay.ResolveOverlayStopTimeConfirmedCommand();
                        Assert.True(command.ExitTicketingMode);
                        if (command.TurnOffTechnicianMode) overlay.TurnOffTechnicianMode();
                        return true;
                    }
                });

                // Turning off while the timer runs asks to stop time first.
                overlay.HandleOverlayInteraction(OverlayInteractionIntent.TurnOff, true, config, null);

                Assert.True(closed);
                Assert.Equal(("st2", "Printer fixed", "Done"), (stopped.TicketingInfo.TicketStatusId, stopped.TicketingInfo.TicketSubject, stopped.TicketingInfo.TimeEntryNotes));
                Assert.False(string.IsNullOrEmpty(stopped.TicketingInfo.TimeEnd));
                Assert.False(world.Authority.IsEnabled);

                // Declining the confirmation keeps the overlay, the timer and technician mode.
                world.Authority.SetEnabled(true, "test");
                closed = false;
                overlay.ConfigureUi(new OverlayUiBindings { CloseOverlayWindow = () => closed = true, ShowOverlayStopTimeConfirmationDialog = () => false });
                overlay.HandleOverlayInteraction(OverlayInteractionIntent.TurnOff, true, config, null);
                Assert.True(overlay.HandleOverlayWindowClosing(false, OverlayCloseAction.Exit, true));
                Assert.False(closed);
                Assert.True(world.Authority.IsEnabled);
            }
        }
    }
}
