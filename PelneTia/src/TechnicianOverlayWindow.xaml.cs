using PelneTia.Lib.Common;
using QuaroMex.Entities;
using System;
using System.Windows;
using System.Windows.Threading;
using static QuaroMex.Lib.State;

namespace PelneTia
{
    /// <summary>
    /// The overlay shown while technician mode (or bypass) is on. It asks OverlayUseCases for every
    /// decision and records in CloseAction what the launcher should do once it closes.
    /// </summary>
    public partial class TechnicianOverlayWindow : Window
    {
        private const double PeekWidth = 20;
        private const double EdgeMargin = 8;

        private readonly Core core;
        private readonly OverlayUseCases overlay;
        private readonly DispatcherTimer stateTimer;
        private TechnicianModeSession session;
        private TicketingConfig ticketingConfig = new TicketingConfig { Enabled = false };

        private ELEVATION_MODE elevationMode;
        private bool technicianModeEnabled;
        private bool displayFromKnownState;
        private bool shouldAuthenticate;
        private bool isInTicketingMode;
        private bool isClosingFromStateChange;
        private DateTime autoOffAnchorUtc;
        private int timeoutIntervalMilliseconds;

        public OverlayCloseAction CloseAction { get; private set; } = OverlayCloseAction.Exit;

        public TechnicianOverlayWindow(Core core, TechnicianModeSession session)
        {
            this.core = core;
            this.session = session;
            this.overlay = core.UseCases.Overlay;

            InitializeComponent();

            overlay.ConfigureUi(new OverlayUiBindings
            {
                ApplyOverlayPresentationState = ApplyPresentation,
                ShowOverlayTicketingDialog = ShowTicketingDialog,
                ShowOverlayAddNoteDialog = () => new AddNoteWindow(core) { Owner = this }.ShowDialog(),
                ShowOverlayStopTimeConfirmationDialog = ShowStopTimeConfirmationDialog,
                StopOverlayRuntime = () => stateTimer.Stop(),
                // Closing on an action's behalf: the action has already changed the state.
                CloseOverlayWindow = () => { isClosingFromStateChange = true; Close(); },
                SetOverlayCloseAction = closeAction => CloseAction = closeAction,
                ShowTurnOffFailed = () => MessageBox.Show(this, "Technician Mode could not be turned off. Please try again.", "Technician Mode", MessageBoxButton.OK, MessageBoxImage.Warning)
            });
            overlay.BindOverlaySessionId(session?.Id);

            stateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            stateTimer.Tick += StateTimer_Tick;

            SourceInitialized += (_, __) => DialogChrome.Apply(this);
            Loaded += TechnicianOverlayWindow_Loaded;
            Closing += TechnicianOverlayWindow_Closing;
        }

        private async void TechnicianOverlayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var area = SystemParameters.WorkArea;
            var dock = overlay.ResolveOverlayDockLayoutState(DockSide.Right, area.Left, area.Right, ActualWidth, PeekWidth, EdgeMargin);
            Left = dock.ExpandedLeft;
            Top = area.Top + EdgeMargin;

            ticketingConfig = await overlay.GetOverlayTicketingConfigOrDisabledAsync();

            var startup = overlay.ResolveOverlayStartupCommand(true);
            if (startup.ShouldRefreshDisplayState) RefreshDisplayState();
            if (startup.ShouldStartTimeoutLoop)
            {
                autoOffAnchorUtc = DateTime.UtcNow;
                timeoutIntervalMilliseconds = overlay.GetResolvedOverlayTechnicianModeTimeoutIntervalMilliseconds();
            }
            if (startup.ShouldRefreshPresentation) RefreshPresentation();
            if (startup.ShouldStartStateTimer) stateTimer.Start();
        }

        private void StateTimer_Tick(object sender, EventArgs e)
        {
            var elapsed = (int)(DateTime.UtcNow - autoOffAnchorUtc).TotalMilliseconds;
            if (overlay.ShouldTurnOffTechnicianModeAfterBackgroundTick(isInTicketingMode, elapsed, timeoutIntervalMilliseconds))
            {
                // Auto-off: the close below turns technician mode off.
                Close();
                return;
            }

            var snapshot = overlay.GetOverlayStateSnapshot();
            var command = overlay.ResolveOverlayStateTickCommand(elevationMode, snapshot, displayFromKnownState);
            if (command == OverlayTickCommand.CloseOverlay)
            {
                isClosingFromStateChange = true;
                Close();
                return;
            }

            if (command == OverlayTickCommand.RefreshDisplayState) RefreshDisplayState();
            if (overlay.ResolveOverlayTicketingTickCommand(isInTicketingMode) == OverlayTickCommand.RefreshPresentation
                || command != OverlayTickCommand.None)
            {
                RefreshPresentation();
            }
        }

        private void RefreshDisplayState()
        {
            var snapshot = overlay.GetOverlayStateSnapshot();
            elevationMode = snapshot.ElevationMode;
            technicianModeEnabled = snapshot.TechnicianModeEnabled;
            displayFromKnownState = snapshot.TechnicianModeKnown;
            try
            {
                shouldAuthenticate = overlay.ShouldOverlayAuthenticate();
            }
            catch (Exception)
            {
                shouldAuthenticate = true;
            }

            var display = overlay.ResolveOverlayDisplayState(session, technicianModeEnabled, elevationMode, shouldAuthenticate, ticketingConfig);
            ApplyDisplayState(display);
            if (display.ShouldSetupTicketingMode && !isInTicketingMode)
            {
                EnterTicketingMode();
            }
        }

        private void EnterTicketingMode()
        {
            var transition = overlay.ResolveOverlayTicketingModeTransition(session, technicianModeEnabled, elevationMode, shouldAuthenticate, ticketingConfig);
            if (transition.ShouldApplyDisplayState) ApplyDisplayState(transition.DisplayState);
            if (transition.ShouldEnterTicketingMode) isInTicketingMode = true;
            TicketingButton.Visibility = transition.ShowTicketingButton ? Visibility.Visible : Visibility.Collapsed;
            AddNoteButton.Visibility = transition.ShowAddNoteButton ? Visibility.Visible : Visibility.Collapsed;
            if (transition.ShouldRefreshPresentation) RefreshPresentation();
        }

        private void ApplyDisplayState(OverlayDisplayState display)
        {
            AuthenticateButton.Visibility = display.ShowAuthenticateButton ? Visibility.Visible : Visibility.Collapsed;
            ExtendButton.Visibility = display.ShowExtendButton ? Visibility.Visible : Visibility.Collapsed;
            TicketingButton.Visibility = display.ShowTicketingButton ? Visibility.Visible : Visibility.Collapsed;
            AddNoteButton.Visibility = display.ShowAddNoteButton ? Visibility.Visible : Visibility.Collapsed;
            DisabledReasonText.Text = display.DisabledReason;
            DisabledReasonText.Visibility = display.ShowDisabledReason ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshPresentation()
        {
            overlay.RefreshOverlayPresentation(new OverlayPresentationInput
            {
                ShowTicketingButton = TicketingButton.Visibility == Visibility.Visible,
                ShowAddNoteButton = AddNoteButton.Visibility == Visibility.Visible,
                IsInTicketingMode = isInTicketingMode,
                TechnicianModeEnabled = technicianModeEnabled,
                ElevationMode = elevationMode,
                CurrentSession = session,
                TechnicianAutoOffAnchorUtc = overlay.IsOverlayAutoOffWarningEligible(session) ? autoOffAnchorUtc : (DateTime?)null,
                TechnicianModeTimeoutInterval = timeoutIntervalMilliseconds
            });
        }

        private void ApplyPresentation(OverlayPresentationState state)
        {
            ModeText.Text = state.ModeText;
            HeaderDetailText.Text = state.HeaderDetailText;
            HeaderDetailText.Visibility = state.ShowHeaderDetailText ? Visibility.Visible : Visibility.Collapsed;
            PeekLabelText.Text = state.PeekLabelText;
            PeekTimerText.Text = state.PeekTimerText;
            ActionGrid.Columns = state.TurnOffButtonFullWidth ? 1 : 2;
        }

        private bool ShowTicketingDialog(TicketingConfig config, Action<TechnicianModeSession> onTicketingSessionUpdated)
        {
            var started = false;
            var window = new StartTicketingWindow(core, config, updated =>
            {
                started = true;
                onTicketingSessionUpdated?.Invoke(updated);
            })
            { Owner = this };
            window.ShowDialog();
            return started;
        }

        private void OnTicketingSessionUpdated(TechnicianModeSession updated)
        {
            if (session == null) session = updated;
            else session.TicketingInfo = updated.TicketingInfo;
            EnterTicketingMode();
        }

        private bool ShowStopTimeConfirmationDialog()
        {
            if (!overlay.CanOpenOverlayStopTimeConfirmation(session, ticketingConfig)) return false;

            var stopped = false;
            var info = session.TicketingInfo;
            var window = new StopTimeConfirmationWindow(core, ticketingConfig, info?.TicketGroupId, info?.TicketSubject,
                info?.TicketStatusId, info?.TimeEntryNotes, () =>
                {
                    stopped = true;
                    var command = overlay.ResolveOverlayStopTimeConfirmedCommand();
                    if (command.ExitTicketingMode) isInTicketingMode = false;
                    if (command.TurnOffTechnicianMode) overlay.TurnOffTechnicianMode();
                })
            { Owner = this };
            window.ShowDialog();
            return stopped;
        }

        private void Handle(OverlayInteractionIntent intent)
        {
            overlay.HandleOverlayInteraction(intent, isInTicketingMode, ticketingConfig, OnTicketingSessionUpdated);
        }

        private void AuthenticateButton_Click(object sender, RoutedEventArgs e) => Handle(OverlayInteractionIntent.Authenticate);

        private void ExtendButton_Click(object sender, RoutedEventArgs e) => Handle(OverlayInteractionIntent.Extend);

        private void TicketingButton_Click(object sender, RoutedEventArgs e) => Handle(OverlayInteractionIntent.OpenTicketingDialog);

        private void AddNoteButton_Click(object sender, RoutedEventArgs e) => Handle(OverlayInteractionIntent.OpenAddNoteDialog);

        private void TurnOffButton_Click(object sender, RoutedEventArgs e) => Handle(OverlayInteractionIntent.TurnOff);

        private void TechnicianOverlayWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = overlay.HandleOverlayWindowClosing(isClosingFromStateChange, CloseAction, isInTicketingMode);
            isClosingFromStateChange = false;
        }
    }
}
