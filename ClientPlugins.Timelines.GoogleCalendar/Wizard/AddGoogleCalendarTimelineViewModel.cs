/*
 * Connects a Google Calendar account and lets the user pick which calendars a new or existing
 * timeline shows, as a single wizard page. For a new timeline, the authorize command fetches a
 * user credential under a per-instance id and then loads the calendar list. For an existing
 * timeline, the list is loaded when the view loads, using the timeline's key, and its saved
 * calendars are prechecked. Moving on runs SaveData on the UI thread, which writes the title,
 * interval and checked calendar ids into a timeline and adds or updates it in the wizard state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Generated once per view model; passed to GetCredentialsAsync and GetCalendarList for a
        /// new timeline and stored as its TimelineKey on save, the key an existing timeline later
        /// passes to GetCalendarList.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString();
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        private Google.Apis.Auth.OAuth2.UserCredential userCredential;
        /// <summary>
        /// Non-null only while authorization runs, which is what OnCancel checks before cancelling.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed from other state, so its binding is refreshed
                // whenever the status visibility changes.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                    return;

                error = value;

                // ShowError is called on every change of value, including when the error is
                // cleared to null.
                ViewHelper.ShowError(WindowHost, error);

                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool ConnectionSuccessful
        {
            // True when editing an existing timeline or once a credential was obtained, provided
            // no error is set.
            get { return (State.EditedTimeline != null || userCredential != null) && Error == null; }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[LocKeys.GoogleCalendar_PluginName];
            Title = Translation.Current[LocKeys.GoogleCalendar_PluginName];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(AuthorizeAsync);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Being async void, any load failure is caught here and routed to Error because no caller
        /// could observe it.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[LocKeys.GoogleCalendar_TimelineDisplayName] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }

            // Authorization is only offered for new timelines; existing ones load their list with
            // their stored key.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// The calendar list is loaded even after a cancelled or failed authorization, and a
        /// failure there replaces any earlier Error.
        /// </summary>
        private async void AuthorizeAsync()
        {
            Error = null;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();
                await LoadDataAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // This is fine.
            }
            catch (Exception e)
            {
                // Dropping the credential makes ConnectionSuccessful and SaveData treat the
                // account as not connected.
                userCredential = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so a later cancel sees no operation in progress.
                cancellationTokenSource = null;
            }

            try
            {
                await LoadCalendarListAsync();
            }
            catch (Exception e)
            {
                Error = e;
            }

            // Raised explicitly because userCredential has no change notification, and the
            // ConnectionStatusVisible setter raises nothing when the value is already true.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarListAsync()
        {
            // Edited timelines are expected to be GoogleCalendarTimeline; the cast throws for any
            // other non-null type.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(id);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                // Only fetched items whose Id appears in the saved list get checked; saved ids
                // absent from the fetched list are ignored.
                if (timeline.CalendarsToShow != null)
                    CalendarList.Each(x =>
                    {
                        if (timeline.CalendarsToShow.Contains(x.Id))
                            x.IsChecked = true;
                    });
            }

            CalendarListVisible = true;
        }

        private async Task<bool> LoadDataAsync(CancellationToken token)
        {
            // The credential may come back null, which leaves ConnectionSuccessful false.
            userCredential = await googleCalendarService.GetCredentialsAsync(id, token);
            return userCredential != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // SaveData changes bound properties and may show an error dialog, so it runs on the UI
            // thread via Dispatcher.Invoke, while the blocking Invoke itself runs on a task-pool
            // thread.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(SaveData)); // Modal window - await would cause UI to freeze.
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // The wizard has this one page, so there is no next page and IsLastPage is always
            // true.
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Only acts during authorization: it cancels the pending credential request and closes
            // the window with Cancel; otherwise cancel does nothing here.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool SaveData()
        {
            // Hidden before validation and shown again only when nothing is selected.
            ConnectionStatusVisible = false;
            // Without an existing timeline or a credential there is nothing to save, and false
            // keeps the wizard on this page.
            if (State.EditedTimeline == null && userCredential == null)
                return false;

            // A new timeline is made by the factory with the plugin's type name and icon; an
            // edited one is changed in place.
            var timeline = State.EditedTimeline == null ? (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "googlecalendar.png") : (GoogleCalendarTimeline)State.EditedTimeline;

            if (State.EditedTimeline == null)
            {
                timeline.SourceAddress = "";
                // Links the new timeline to the credential obtained under the same id.
                timeline.TimelineKey = id;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }

            // An empty title falls back to a localized default name.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[LocKeys.GoogleCalendar_DownloadGoogleCalendar];
            // Every saved timeline gets a fixed ten-minute update interval.
            timeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // A list that was never loaded counts as empty and so yields the nothing-selected
            // error. Example: of three items with two checked, CalendarsToShow receives those two
            // ids.
            var selectedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(c => c.IsChecked).ToArray();
            if (!selectedCalendars.Any())
            {
                Error = new ArgumentException(Translation.Current[LocKeys.ERROR_NothingSelected]);
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = selectedCalendars.Select(g => g.Id).ToArray();

            // A new timeline is added to the state and an edited one updated, so the same object
            // is never added twice.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }
    }
}
