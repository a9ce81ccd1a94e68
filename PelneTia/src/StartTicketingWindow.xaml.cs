/*
 * Shows a dialog that gathers a ticket, group, type, status, agreement, team, subject and notes,
 * sends them in one StartTimeRequest, passes the returned TechnicianModeSession to the caller's
 * callback, and then closes. Window_Loaded reads TicketingConfig to decide which panels appear and
 * what to fetch. When ticket groups are enabled, tickets, types, statuses and teams are fetched
 * only after a group is chosen. Tickets arrive in pages that GetTicketsAndPopulateDropdown keeps
 * in the shared tickets list for selectedGroupId, with a "Load More" entry for the rest. The four
 * required flags start from the configuration and are cleared while an existing ticket is chosen.
 * StartLoading and StopLoading disable and re-enable the start button around each fetch.
 */
using PelneTia.Lib.Common;
using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;

namespace PelneTia
{
	public partial class StartTicketingWindow : Window
	{
      #region Private Fields

      private readonly TicketingConfig ticketingConfig;
      /// <summary>
      /// Tickets loaded so far for selectedGroupId, in server order. Later pages are appended, so
      /// position i here is combo position i + 1, after the "Create new ticket..." entry.
      /// </summary>
      private List<Ticket> tickets;
      /// <summary>
      /// Fetched only when contiguous time is enabled. It is sent with the request only if
      /// chkContiguousTimeEnabled is checked at submit time.
      /// </summary>
      private TimeEntry lastTimeEntry;
      /// <summary>
      /// Receives the session once the server has accepted the request; the window closes right
      /// after calling it.
      /// </summary>
      private readonly Action<TechnicianModeSession> timeStarted;
      private readonly Core core;

      /// <summary>
      /// Group whose tickets are currently in the tickets list; stays null when groups are
      /// disabled. GetTicketsAndPopulateDropdown compares the requested group against it to choose
      /// between appending a page and starting over.
      /// </summary>
      private string selectedGroupId = null;
      /// <summary>
      /// Combo index saved before a "Load More" fetch, so the selection can be restored after the
      /// items are rebuilt.
      /// </summary>
      private int cboTicketsLastScrollPoint = 0;

      /// <summary>
      /// Effective required flags used by the label text and by StartTimeButton_Click. They are
      /// reset to the config values for "Create new ticket..." and set to false while an existing
      /// ticket is selected.
      /// </summary>
      private bool isTypeRequired, isStatusRequired, isAgreementRequired, isTeamRequired;
      /// <summary>
      /// True only while GetTicketsAndPopulateDropdown assigns cboTickets' items and selection. The
      /// selection and checkbox handlers return early while it is set.
      /// </summary>
      private bool isHydrating;
      /// <summary>
      /// Lets StopLoading reveal the main content and footer just once, on the first load that
      /// finishes.
      /// </summary>
      private bool hasCompletedInitialLoad;

      private const string ConnectionErrorMessage = "We couldn't connect with our services or the ticketing system. They could be having issues or your local internet connection could be down. Please try again later.";
      private const string ConnectionErrorTitle = "Connection or Server Problem";
      private const string TicketTypesUnavailableMessage = "We couldn't load ticket types from the ticketing system. You can continue without a type.";

      /// <summary>
      /// Row bound to cboTickets. Id is null for "Create new ticket...", the literal "loadMore" for
      /// the paging row, and otherwise the ticket's Id.
      /// </summary>
      private sealed class TicketComboBoxItem
      {
         public string Id { get; set; }
         public string Name { get; set; }

         public TicketComboBoxItem() 
         { 
         }
      }

      #endregion

      public StartTicketingWindow(Core core, TicketingConfig ticketingConfig, Action<TechnicianModeSession> timeStarted)
      {
         this.ticketingConfig = ticketingConfig;
         this.core = core;
         this.timeStarted = timeStarted;

         InitializeComponent();
         SourceInitialized += (_, __) => DialogChrome.Apply( this );

         // The handler detaches itself on first run, so the combo boxes get the drop-down
         // placement helper only once even if Loaded is raised again.
         Loaded += StartTicketingWindow_LoadedForPopupFix;
      }

      private void StartTicketingWindow_LoadedForPopupFix( object sender, RoutedEventArgs e )
      {
         Loaded -= StartTicketingWindow_LoadedForPopupFix;
         // Covers all six combo boxes on the form, including those in panels that may later be
         // collapsed.
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboTicketGroups );
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboTickets );
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboTypes );
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboStatuses );
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboAgreements );
         LauncherPopupPlacement.AttachComboBoxDropDownFix( cboTeams );
      }

      private void StartLoading()
      {
         // Blocks submission while a fetch is in flight. StopLoading re-enables the button, so
         // every failure path in the loaders calls it before returning.
         btnStartTime.IsEnabled = false;
         pnlLoading.Visibility = Visibility.Visible;
      }

      private void StopLoading()
      {
         btnStartTime.IsEnabled = true;
         // Hidden keeps the panel's layout space, so the form does not shift as loading toggles.
         pnlLoading.Visibility = Visibility.Hidden;

         // The content and footer are only shown once something has finished loading. Later calls
         // skip this block.
         if( !hasCompletedInitialLoad )
         {
            MainScrollContent.Visibility = Visibility.Visible;
            FooterArea.Visibility = Visibility.Visible;
            hasCompletedInitialLoad = true;
         }
      }

      private async void Window_Loaded( object sender, RoutedEventArgs e )
      {
         StartLoading();

         // Used to title-case the configurable group and subject aliases in labels and messages.
         var ti = CultureInfo.CurrentCulture.TextInfo;
         chkShowTicketsForAllCompanies.IsChecked = core.UseCases.Ticketing.GetShowTicketsForAllCompanies();

         isTypeRequired = ticketingConfig.IsTicketTypeRequired;
         isStatusRequired = ticketingConfig.IsStatusRequired;
         isAgreementRequired = ticketingConfig.IsAgreementRequired;
         isTeamRequired = ticketingConfig.IsTeamRequired;

         // With groups enabled, this handler only fills the group list. Tickets, types, statuses
         // and teams wait until cboTicketGroups_SelectedIndexChanged has a real group Id.
         pnlTicketGroups.Visibility = ticketingConfig.HasTicketGroups ? Visibility.Visible : Visibility.Collapsed;
         chkShowTicketsForAllCompanies.Visibility = ticketingConfig.CanFilterTicketsByCompany ? Visibility.Visible : Visibility.Collapsed;

         if( ticketingConfig.HasTicketGroups )
         {
            List<TicketGroup> groups;
            try
            {
               groups = await core.UseCases.Ticketing.GetTicketGroups();
            }
            catch( Exception )
            {
               // Without a group list the form cannot be used, so the window closes instead of
               // staying open empty.
               MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
               Close();
               return;
            }

            // The placeholder at index 0 has a null Id. Both the selection handler and the start
            // button treat index 0 as "nothing chosen".
            groups.Insert( 0, new TicketGroup { Id = null, Name = "Choose one..." } );

            cboTicketGroups.ItemsSource = groups;
            cboTicketGroups.SelectedIndex = 0;
            cboTicketGroups.Focus();

            lblChooseATicketGroup.Text = ti.ToTitleCase( ticketingConfig.TicketGroupAlias ) + " (Required)";
         }
         else
         {
            // Without groups, tickets, types and statuses are loaded at once with a null group Id.
            // A ticket fetch failure shows its own message and does not stop the steps that
            // follow.
            await GetTicketsAndPopulateDropdown( null );

            if( ticketingConfig.IsTicketTypeEnabled )
            {
               // A false result means the helper has already shown a message and called
               // StopLoading, so this handler just stops.
               if( !await LoadTicketTypesAsync( null ) )
                  return;
            }

            if( !await LoadTicketStatusesAsync( null ) )
               return;
         }

         pnlTypes.Visibility = ticketingConfig.IsTicketTypeEnabled ? Visibility.Visible : Visibility.Collapsed;
         pnlAgreements.Visibility = ticketingConfig.HasAgreements ? Visibility.Visible : Visibility.Collapsed;
         pnlTeams.Visibility = ticketingConfig.HasTeams ? Visibility.Visible : Visibility.Collapsed;
         pnlContiguousTime.Visibility = ticketingConfig.IsContiguousTimeEnabled ? Visibility.Visible : Visibility.Collapsed;

         // Agreements are fetched without a group, so they load here whether or not groups are
         // enabled.
         if( ticketingConfig.HasAgreements && !await LoadAgreementsAsync() )
            return;

         // With groups enabled, teams are loaded per group in the group selection handler instead.
         if( ticketingConfig.HasTeams && !ticketingConfig.HasTicketGroups )
         {
            if( !await LoadTeamsAsync( null ) )
               return;
         }

         // Runs after loading so the labels reflect the config flags copied above. Choosing a
         // ticket later rewrites them.
         ConfigureStatusLabel();
         ConfigureTypeLabel();
         ConfigureAgreementLabel();
         ConfigureTeamLabel();

         lblTicketSubject.Text = "Ticket " + ti.ToTitleCase( ticketingConfig.TicketSubjectAlias ) + " (Required)";
         txtTicketSubject.Text = ticketingConfig.DefaultTicketSubject;

         if( ticketingConfig.IsContiguousTimeEnabled )
         {
            try
            {
               lastTimeEntry = await core.UseCases.Ticketing.GetLastTimeEntry();
            }
            catch( Exception )
            {
               MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
               Close();
               return;
            }

            // The checkbox is enabled only when there is a last entry with a non-blank Id.
            // Otherwise it stays disabled and the note explains why.
            if( !string.IsNullOrWhiteSpace( lastTimeEntry?.Id ) )
            {
               chkContiguousTimeEnabled.IsEnabled = true;

               if( !string.IsNullOrWhiteSpace( lastTimeEntry.TimeEnd ) )
               {
                  // TimeEnd is read as milliseconds since the Unix epoch in UTC and shown in local
                  // time. For example, "60000" is one minute after the epoch.
                  DateTime dtDateTime = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
                  dtDateTime = dtDateTime.AddMilliseconds( long.Parse( lastTimeEntry.TimeEnd ) );
                  lblContiguousTimeNote.Text = string.Format( "This will start the timer from the end-time of your last time entry: {0}", dtDateTime.ToLocalTime() );
               }
               else
               {
                  lblContiguousTimeNote.Text = "Your last time entry didn't have an end-time. If you enable Contiguous Time we will end your last time entry and start a new one now.";
               }
            }
            else
            {
               chkContiguousTimeEnabled.IsEnabled = false;
               lblContiguousTimeNote.Text = "Contiguous Time is disabled as you don't have any time entries from the last 24 hours.";
            }
         }

         StopLoading();
      }

      /// <summary>
      /// Returns false only when the fetch fails and types are required. If types are optional, it
      /// warns and continues with just the placeholder, so the flow is not blocked.
      /// </summary>
      private async Task<bool> LoadTicketTypesAsync( string groupId )
      {
         List<TicketType> types;
         try
         {
            types = await core.UseCases.Ticketing.GetTicketTypes( groupId );
         }
         catch( Exception )
         {
            if( ticketingConfig.IsTicketTypeRequired )
            {
               MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
               StopLoading();
               return false;
            }

            MessageBox.Show( this, TicketTypesUnavailableMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            types = new List<TicketType>();
         }

         // The placeholder goes first even when the list is empty, so index 0 always means "no
         // type".
         types.Insert( 0, new TicketType { Id = null, Name = "Choose a Type..." } );
         cboTypes.ItemsSource = types;
         cboTypes.SelectedIndex = 0;

         return true;
      }

      /// <summary>
      /// Any failure shows the connection message and stops loading without closing the window. The
      /// caller aborts the remaining steps.
      /// </summary>
      private async Task<bool> LoadTicketStatusesAsync( string groupId )
      {
         List<TicketStatus> statuses;
         try
         {
            statuses = await core.UseCases.Ticketing.GetTicketStatuses( groupId );
         }
         catch( Exception )
         {
            MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            StopLoading();
            return false;
         }

         statuses.Insert( 0, new TicketStatus { Id = null, Name = "Choose a status..." } );
         cboStatuses.ItemsSource = statuses;
         cboStatuses.SelectedIndex = 0;

         return true;
      }

      /// <summary>
      /// Unlike the other loaders, a failure here closes the window rather than only stopping the
      /// loading state.
      /// </summary>
      private async Task<bool> LoadAgreementsAsync()
      {
         List<TicketAgreement> agreements;
         try
         {
            agreements = await core.UseCases.Ticketing.GetAgreements();
         }
         catch( Exception )
         {
            MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            Close();
            return false;
         }

         agreements.Insert( 0, new TicketAgreement { Id = null, Name = "Choose one..." } );
         cboAgreements.ItemsSource = agreements;
         cboAgreements.SelectedIndex = 0;

         return true;
      }

      /// <summary>
      /// Teams can depend on the group, so this is called with a group Id from the group handler
      /// and with null when groups are disabled.
      /// </summary>
      private async Task<bool> LoadTeamsAsync( string groupId )
      {
         List<TicketTeam> teams;
         try
         {
            teams = await core.UseCases.Ticketing.GetTeams( groupId );
         }
         catch( Exception )
         {
            MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            StopLoading();
            return false;
         }

         teams.Insert( 0, new TicketTeam { Id = null, Name = "Choose one..." } );
         cboTeams.ItemsSource = teams;
         cboTeams.SelectedIndex = 0;

         return true;
      }

      private void ConfigureStatusLabel()
      {
         // The four Configure*Label methods only render the current required flags. Callers must
         // update the flags before calling them.
         lblTicketStatus.Text = "Ticket Status (" + (isStatusRequired ? "Required" : "Optional") + ")";
      }

      private void ConfigureTypeLabel()
      {
         lblTicketType.Text = "Ticket Type (" + (isTypeRequired ? "Required" : "Optional") + ")";
      }

      private void ConfigureAgreementLabel()
      {
         lblTicketAgreement.Text = "Agreement (" + (isAgreementRequired ? "Required" : "Optional") + ")";
      }

      private void ConfigureTeamLabel()
      {
         lblTicketTeam.Text = "Team (" + (isTeamRequired ? "Required" : "Optional") + ")";
      }

      /// <summary>
      /// Choosing the placeholder disables the start button and hides the company filter. A real
      /// group reloads tickets, types (if enabled), statuses and teams (if enabled) for that group,
      /// in that order, and stops at the first failure.
      /// </summary>
      private async void cboTicketGroups_SelectedIndexChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
      {
         if( isHydrating )
            return;

         var selectedGroup = cboTicketGroups.SelectedItem as TicketGroup;

         if( selectedGroup == null || string.IsNullOrWhiteSpace( selectedGroup.Id ) )
         {
            chkShowTicketsForAllCompanies.Visibility = Visibility.Collapsed;
            btnStartTime.IsEnabled = false;
            return;
         }

         StartLoading();
         // Emptying the list makes the next ticket fetch start at offset 0. The new group Id then
         // replaces the list rather than appending to it.
         tickets?.Clear();
         await GetTicketsAndPopulateDropdown( selectedGroup.Id );

         if( ticketingConfig.IsTicketTypeEnabled )
         {
            if( !await LoadTicketTypesAsync( selectedGroup.Id ) )
               return;
         }

         if( !await LoadTicketStatusesAsync( selectedGroup.Id ) )
            return;

         chkShowTicketsForAllCompanies.Visibility = ticketingConfig.CanFilterTicketsByCompany ? Visibility.Visible : Visibility.Collapsed;

         if( ticketingConfig.HasTeams && !await LoadTeamsAsync( selectedGroup.Id ) )
            return;

         StopLoading();
      }

      /// <summary>
      /// Index 0 restores the defaults for a new ticket. The "loadMore" row fetches the next page.
      /// Any other row copies that ticket's title into the subject and makes type, status,
      /// agreement and team optional.
      /// </summary>
      private async void cboTickets_SelectedIndexChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
      {
         if( isHydrating )
            return;

         int selectedIndex = cboTickets.SelectedIndex;
         // Offset by one because "Create new ticket..." sits in front of the tickets. For example,
         // combo index 3 maps to tickets[2].
         int actualIndex = selectedIndex - 1;

         if( selectedIndex == 0 )
         {
            txtTicketSubject.Text = ticketingConfig.DefaultTicketSubject;

            isTypeRequired = ticketingConfig.IsTicketTypeRequired;
            isStatusRequired = ticketingConfig.IsStatusRequired;
            isAgreementRequired = ticketingConfig.IsAgreementRequired;
            isTeamRequired = ticketingConfig.IsTeamRequired;

            ConfigureStatusLabel();
            ConfigureTypeLabel();
            ConfigureAgreementLabel();
            ConfigureTeamLabel();
            return;
         }

         var selectedItem = cboTickets.SelectedItem as TicketComboBoxItem;
         if( selectedItem != null && selectedItem.Id == "loadMore" )
         {
            // Example: 25 tickets loaded with TotalCount 60 puts "Load More (35 Remaining)" at
            // index 26. After the next page is appended, index 26 is tickets[25], the first new
            // ticket. Because isHydrating is false when the index is restored, this handler runs
            // again for that ticket.
            SaveComboBoxTicketsScrollPosition();
            await GetTicketsAndPopulateDropdown( selectedGroupId );
            SetComboBoxTicketsScrollPosition();

            return;
         }

         // Guards against indexes that fall outside the ticket list, such as -1 when the selection
         // is cleared (giving -2 here).
         if( actualIndex < 0 || tickets == null || actualIndex >= tickets.Count )
            return;

         txtTicketSubject.Text = tickets[ actualIndex ].Title;

         isTypeRequired = false;
         isStatusRequired = false;
         isAgreementRequired = false;
         isTeamRequired = false;

         ConfigureStatusLabel();
         ConfigureTypeLabel();
         ConfigureAgreementLabel();
         ConfigureTeamLabel();
      }

      private void SaveComboBoxTicketsScrollPosition()
      {
         cboTicketsLastScrollPoint = cboTickets.SelectedIndex;
      }

      private void SetComboBoxTicketsScrollPosition()
      {
         // The saved index is applied only if it still exists in the rebuilt items. The drop-down
         // is reopened either way, so the user can keep browsing.
         if( cboTicketsLastScrollPoint >= 0 && cboTicketsLastScrollPoint < cboTickets.Items.Count )
            cboTickets.SelectedIndex = cboTicketsLastScrollPoint;

         cboTickets.IsDropDownOpen = true;
      }

		private void CancelButton_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private async void StartTimeButton_Click( object sender, RoutedEventArgs e )
		{
         // Checks run in order and stop at the first failure. Placeholder checks (index 0) come
         // first, then checks that an item is selected at all, and the subject is checked between
         // the two groups.
         if( pnlTicketGroups.Visibility == Visibility.Visible && cboTicketGroups.SelectedIndex == 0 )
         { 
            var ti = CultureInfo.CurrentCulture.TextInfo;
				MessageBox.Show( this, "You must select a " + ti.ToTitleCase( ticketingConfig.TicketGroupAlias ) + ".", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( isTypeRequired && cboTypes.SelectedIndex == 0 )
         {
				MessageBox.Show( this, "You must select a Type.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( isStatusRequired && cboStatuses.SelectedIndex == 0 )
         {
				MessageBox.Show( this, "You must select a Status.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( isAgreementRequired && cboAgreements.SelectedIndex == 0 )
         {
            MessageBox.Show( this, "You must select an Agreement.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( isTeamRequired && cboTeams.SelectedIndex == 0 )
         {
            MessageBox.Show( this, "You must select a Team.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

			if( string.IsNullOrWhiteSpace( txtTicketSubject.Text ) )
         {
            var ti = CultureInfo.CurrentCulture.TextInfo;
				MessageBox.Show( this, "You must enter a Ticket " + ti.ToTitleCase( ticketingConfig.TicketSubjectAlias ) + ".", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         var group = cboTicketGroups.SelectedItem as TicketGroup;
         var type = cboTypes.SelectedItem as TicketType;
         var status = cboStatuses.SelectedItem as TicketStatus;
         var ticket = cboTickets.SelectedItem as TicketComboBoxItem;
         var agreement = cboAgreements.SelectedItem as TicketAgreement;
         var team = cboTeams.SelectedItem as TicketTeam;

         // Type, agreement and team need a selected item only when their feature is enabled. A
         // status item and a ticket item are always needed, although the placeholders count as
         // selected.
         if( type == null && ticketingConfig.IsTicketTypeEnabled )
         { 
				MessageBox.Show( this, "You must select a Type from the list.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( status == null )
         { 
				MessageBox.Show( this, "You must select a Status from the list.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( ticket == null )
         { 
				MessageBox.Show( this, "You must select a Ticket from the list.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( agreement == null && ticketingConfig.HasAgreements )
         { 
            MessageBox.Show( this, "You must select an Agreement from the list.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         if( team == null && ticketingConfig.HasTeams )
         {
            MessageBox.Show( this, "You must select a Team from the list.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Exclamation );
            return;
         }

         // Ids are forced to null for features that are off, whatever their combos hold. A
         // selected placeholder also yields null, and a null ticket Id means a new ticket.
         var ticketGroupId = pnlTicketGroups.Visibility != Visibility.Visible ? null : group?.Id;
         var ticketTypeId = !ticketingConfig.IsTicketTypeEnabled ? null : type?.Id;
         var ticketStatusId = status?.Id;
         var ticketId = ticket?.Id;
         var agreementId = !ticketingConfig.HasAgreements ? null : agreement?.Id;
         var teamId = !ticketingConfig.HasTeams ? null : team?.Id;
         // The previous entry is passed only when the user opted in. The checkbox stays disabled
         // unless a last entry with an Id was found.
         var ticket_LastTimeEntry = chkContiguousTimeEnabled.IsChecked.GetValueOrDefault() ? lastTimeEntry : null;
         string timeEntryNotes = string.IsNullOrWhiteSpace( txtTimeEntryNotes.Text ) ? null : txtTimeEntryNotes.Text;

         StartLoading();
			TechnicianModeSession session;

			try
			{
				session = await core.UseCases.Ticketing.StartTime( new StartTimeRequest
				{
					TicketGroupId = ticketGroupId,
					TicketTypeId = ticketTypeId,
					TicketStatusId = ticketStatusId,
					TicketId = ticketId,
					AgreementId = agreementId,
					TeamId = teamId,
					TicketSubject = txtTicketSubject.Text,
					LastTimeEntry = ticket_LastTimeEntry,
					TimeEntryNotes = timeEntryNotes
				} );
			}
			catch( Exception error )
			{
				// The server's own error message is shown when it can be read from the failed
				// response; otherwise the generic connection message is used.
				string apiMessage = TryExtractApiMessage( error );
				MessageBox.Show( this, apiMessage ?? ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            StopLoading();
				return;
			}

			// Reached only on success. The window closes after the callback, so the callback runs
			// while the dialog is still open.
			timeStarted( session );
			Close();
		}

      /// <summary>
      /// Stores the new preference through the ticketing use case and reloads page one for the
      /// current group. No fetch happens while groups are shown but none is selected.
      /// </summary>
      private async void chkShowTicketsForAllCompanies_Changed( object sender, RoutedEventArgs e )
      {
         if( isHydrating )
            return;

         bool showTicketsForAllCompanies = chkShowTicketsForAllCompanies.IsChecked.GetValueOrDefault();
         core.UseCases.Ticketing.SetShowTicketsForAllCompanies( showTicketsForAllCompanies );

         // Clearing makes the next fetch start at 0, and because the group is unchanged the new
         // page is appended to this now-empty list.
         tickets?.Clear();
         StartLoading();
			
			if( pnlTicketGroups.Visibility == Visibility.Visible )
         { 
				var group = cboTicketGroups.SelectedItem as TicketGroup;
            if( group != null )
               await GetTicketsAndPopulateDropdown( group.Id );
			}
			else
			{
				await GetTicketsAndPopulateDropdown( null );
			}

         StopLoading();
      }

      /// <summary>
      /// Fetches one page and rebuilds every combo item from the accumulated list. It resets the
      /// selection to "Create new ticket..." and the required flags to the config values, and
      /// returns 0 on every path.
      /// </summary>
      private async Task<int> GetTicketsAndPopulateDropdown( string groupId )
      {
         TicketsPaginationResponse response;
         List<Ticket> responseTickets;
         try
         {
            // The offset is the number already held, but only when the same group is requested
            // again and tickets are loaded. For example, 25 held for the same group gives start
            // 25, and a different group gives 0.
            int start = (groupId == selectedGroupId && tickets?.Count > 0) ? tickets.Count : 0;
            response = await core.UseCases.Ticketing.GetTickets(
               groupId, 
               chkShowTicketsForAllCompanies.IsChecked.GetValueOrDefault(),
               start );
            responseTickets = response.Tickets;
         }
         catch( Exception )
         {
            MessageBox.Show( this, ConnectionErrorMessage, ConnectionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation );
            StopLoading();
            return 0;
         }

         // selectedGroupId is updated only after a successful fetch. A failure leaves the list and
         // its group unchanged.
         string previousGroup = selectedGroupId;
         selectedGroupId = groupId;

         // A new group replaces the list with the response. The same group appends the page, which
         // is how "Load More" grows it.
         if( tickets == null || groupId != previousGroup )
         {
            tickets = responseTickets;
         }
         else
         {
            tickets.AddRange( responseTickets );
         }

         var items = new List<TicketComboBoxItem>();

         tickets?.ForEach( ticket =>
            {
               // Empty contact or owner names are dropped along with their separator. For example,
               // DisplayId 42, no contact, owner "Owner" and title "Printer" give "42 - Owner -
               // Printer".
               string contactString = string.IsNullOrWhiteSpace( ticket.ContactName ) ? string.Empty : ticket.ContactName + " - ";
               string ownerString = string.IsNullOrWhiteSpace( ticket.OwnerName ) ? string.Empty : ticket.OwnerName + " - ";

               items.Add( new TicketComboBoxItem
               {
                  Id = ticket.Id,
                  Name = ticket.DisplayId + " - " + contactString + ownerString + ticket.Title
               } );
            } );

         items.Insert( 0, new TicketComboBoxItem { Id = null, Name = "Create new ticket..." } );

         // The paging row is shown only while the server reports more than are loaded. For
         // example, TotalCount 60 with 25 loaded gives "Load More (35 Remaining)".
         if( tickets != null && (response.TotalCount - tickets.Count) > 0 )
         {
            items.Add( new TicketComboBoxItem { Id = "loadMore", Name = $"Load More ({ response.TotalCount - tickets.Count } Remaining)" } );
         }

         // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag makes the
         // selection handler ignore these programmatic changes, so the reset to index 0 does not
         // overwrite the subject. The required flags are restored here to match "Create new ticket".
         isHydrating = true;
         cboTickets.ItemsSource = items;
         cboTickets.SelectedIndex = 0;
         isHydrating = false;

         isTypeRequired = ticketingConfig.IsTicketTypeRequired;
         isStatusRequired = ticketingConfig.IsStatusRequired;
         isAgreementRequired = ticketingConfig.IsAgreementRequired;
         isTeamRequired = ticketingConfig.IsTeamRequired;

         ConfigureStatusLabel();
         ConfigureTypeLabel();
         ConfigureAgreementLabel();
         ConfigureTeamLabel();

         return 0;
      }

      /// <summary>
      /// PreviewKeyDown tunnels, so the window sees Escape before the focused control does. Marking
      /// it handled stops the key from reaching that control.
      /// </summary>
      private void Window_PreviewKeyDown( object sender, KeyEventArgs e )
      {
         if( e.Key == Key.Escape )
         {
            Close();
            e.Handled = true;
         }
      }

      /// <summary>
      /// Returns the "message" field from a JSON body in a WebException response, or null in any
      /// other case. That includes a non-web error, no response, unreadable or non-JSON content, or
      /// a missing field, because every exception here is swallowed.
      /// </summary>
      private static string TryExtractApiMessage( Exception error )
      {
         try
         {
            if( error is WebException webError && webError.Response != null )
            {
               // Both the response and the reader are disposed once the body has been read, even
               // when no message is found.
               using( WebResponse webResponse = webError.Response )
               using( StreamReader reader = new StreamReader( webResponse.GetResponseStream() ) )
               {
                  dynamic responseObject = JsonConvert.DeserializeObject( reader.ReadToEnd() );
                  if( responseObject?.message != null )
                     return responseObject.message;
               }
            }
         }
         catch( Exception )
         {
         }

         return null;
      }
   }
}
