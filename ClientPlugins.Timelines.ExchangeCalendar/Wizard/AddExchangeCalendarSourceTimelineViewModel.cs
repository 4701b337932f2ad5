/*
 * A wizard page that creates a new calendar timeline or edits an existing one, using the Office365
 * credential, authentication and calendar services. When the view loads, it copies the edited
 * timeline's title, interval and stored credentials into the page, then tests the connection. The
 * test refreshes the token silently, fetches the calendar list and re-checks calendars the
 * timeline already had selected. Moving past the page validates the interval on the UI dispatcher,
 * then writes credentials and the checked calendars into the timeline and adds or updates it in
 * the wizard state. This is the wizard's last page.
 */
using System;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JetBrains.Annotations;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;

        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;

        /// <summary>
        /// Set to true in OnViewLoaded before the first test and never reset. Its negation is the
        /// shouldAuthenticate flag, so from then on every test passes false.
        /// </summary>
        private bool skipLoadingEditedTimelineSettings;
        /// <summary>
        /// Held as text for binding and read as whole seconds. Load writes TotalSeconds, and save
        /// parses it with int.Parse into TimeSpan.FromSeconds.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool isNoCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while a connection test is running. OnCancel reads it to decide whether
        /// there is anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                    return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get => title;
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
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                    return;
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }
        public Exception Error
        {
            get => error;
            set
            {
                if (Error == value)
                    return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        public bool NoCalendarsSelectedMessageVisible
        {
            get => isNoCalendarsSelectedMessageVisible;
            set
            {
                if (isNoCalendarsSelectedMessageVisible == value)
                    return;
                isNoCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }
        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value) return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        /// Name and Title both start as the translated default label. The interval starts as "1",
        /// which save turns into a one-second TimeSpan. The test command starts enabled.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            Name = Translation.Current["ExchangeCalendar_New"];
            Title = Translation.Current["ExchangeCalendar_New"];
            UpdateInterval = "1";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["ExchangeCalendar_New"] : State.EditedTimeline.DisplayName!;
                // The cast assumes the edited timeline is an ExchangeCalendarTimeline. Any other
                // type throws InvalidCastException here.
                var timelineOptions = ((ExchangeCalendarTimeline)State.EditedTimeline);
                // Invariant culture keeps the decimal point culture-neutral. A 300-second interval
                // shows as "300", but 1.5 seconds would show as "1.5", which the integer check in
                // CanMoveToNextPageInternalInvokation rejects.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // Stored credentials are pushed into the shared credentials object only when the
                // timeline has an access token. Otherwise the existing global credentials stay as
                // they are.
                if (timelineOptions.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(
                        timelineOptions);
                }
            }

            skipLoadingEditedTimelineSettings = true;
            // TestConnection is async void and runs synchronously only up to its first await. The
            // command is disabled after that point, and only the failure path re-enables it.
            TestConnection();
            TestConnectionCommand.CanExecute = false;
        }

        /// <summary>
        /// Every exception is caught here because an async void method cannot surface it to a
        /// caller. Because of ConfigureAwait(false), code after each await may run off the UI
        /// thread, so the command update in the catch block goes through the dispatcher.
        /// </summary>
        private async void TestConnection()
        {
            void OnIsRefreshingChanged(bool isRefreshing)
            {
                ShowCancelButton = isRefreshing;
                IsRefreshing = isRefreshing;
            }

            ConnectionStatusVisible = false;

            NoCalendarsSelectedMessageVisible = false;

            Error = null;

            try
            {
                OnIsRefreshingChanged(true);
                // A new source is created for each test. Its token reaches only the token refresh,
                // not LoadCalendars.
                cancellationTokenSource = new CancellationTokenSource();

                await authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: !skipLoadingEditedTimelineSettings, cancellationTokenSource.Token).ConfigureAwait(false);
                await LoadCalendars().ConfigureAwait(false);
                // Set only when both the token refresh and the calendar load complete without
                // throwing.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ApplicationLog.WriteError(ex);

                CalendarListVisible = false;

                ConnectionStatusVisible = true;

                // Re-enables the test command on the UI thread so the user can retry after a
                // failure.
                Application.Current.Dispatcher.Invoke(TestConnectionCommandCouldExecute);

                IsAuthSuccess = false;
            }
            finally
            {
                OnIsRefreshingChanged(false);

                // Cleared so that a later OnCancel finds no running test and does nothing.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Validation moves to a worker thread with Task.Run, and CanMoveToNextPageInternal then
        /// marshals the actual work back to the UI dispatcher.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(CanMoveToNextPageInternal);

        private async Task LoadCalendars()
        {
            // When a new timeline is being added this is null, despite the null-forgiving
            // operator. The check below then skips pre-checking.
            var editedEcTimeline = (ExchangeCalendarTimeline)State.EditedTimeline!;
            CalendarList = await office365CalenderService.GetCalendarViewModelItems();

            if (editedEcTimeline != null && editedEcTimeline.SelectedCalendars != null)
                EnumerableHelper.Each(CalendarList,
                    a =>
                    {
                        // A calendar is pre-checked when its Id appears among the timeline's saved
                        // selected calendars. Items that are not found keep whatever IsChecked
                        // value the service returned.
                        if (editedEcTimeline.SelectedCalendars.Contains(a.Id))
                            a.IsChecked = true;
                    });

            CalendarListVisible = true;
        }

        /// <summary>
        /// An edited timeline keeps its stored color. A new one gets the fixed RGB value 170, 95,
        /// 95.
        /// </summary>
        private int GetColor()
        {
            if (State.EditedTimeline != null)
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            return ColorHelper.RgbValuesToColor(170, 95, 95);

        }

        /// <summary>
        /// Returns false when no calendar is checked or when any step throws. When editing, the
        /// fields set before the calendar check have already been written to the edited instance by
        /// the time false is returned.
        /// </summary>
        private bool TryCreateAndAddTimeline()
        {
            try
            {
                ExchangeCalendarTimeline ecTimeline;
                if (State.EditedTimeline == null)
                {
                    ecTimeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarTimeline.SourceType, ExchangeCalendarTimeline.SourceType);
                    ecTimeline.SourceTypeName = ExchangeCalendarTimeline.SourceType;
                }
                else
                    ecTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                ecTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["ExchangeCalendar_New"] : Title;
                // An empty interval means 60 seconds, and "5" means 5 seconds. Non-numeric text
                // throws, which the catch below turns into Error.
                ecTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                // The credential expiry is stored as an ISO 8601 string.
                ecTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                ecTimeline.Color = GetColor();
                ecTimeline.Properties.TryRemove("FriendlyAccountName", out _);
                ecTimeline.Properties.TryRemove("PortalDisplayName", out _);
                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the serialized token cache is cast to int for storage on the
                    // timeline.
                    ecTimeline.SerializedTokenCache = credentials.SerializedTokenCache!.Select(a => (int)a).ToArray();
                }
                ecTimeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                ecTimeline.AccessToken = credentials.AccessToken;
                ecTimeline.SourceAddress = "";

                var selectedCalendars =
                    CalendarList.Where(a => a.IsChecked).ToArray();
                // If no calendar is checked, the user sees a message box and the inline flag is
                // set. CanMoveToNextPageInternalInvokation uses that flag to keep the connection
                // status hidden.
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ExchangeCalendar_AddCanNotSelectCalendar"],
                Translation.Current["Dialog_Information"],
                MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                ecTimeline.SelectedCalendars = selectedCalendars.Select(a => a.Id).ToArray();

                // A new timeline is added to the wizard state, and an edited one is updated in
                // place.
                if (State.EditedTimeline == null)
                    State.AddTimeline(ecTimeline);
                else
                    State.UpdateTimeline(ecTimeline);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building the timeline is shown as an authentication failure
                // with the exception as Error.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// Returns null because this page has no successor, matching IsLastPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a test is running. It cancels and disposes the token source, then
        /// requests closing with Cancel. With no test running, nothing happens here.
        /// </summary>
        protected override void OnCancel()
        {
            var source = cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();

                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Always returns true after enabling the command. It exists so the assignment can be
        /// passed to Dispatcher.Invoke as a function.
        /// </summary>
        private bool TestConnectionCommandCouldExecute()
        {
            return TestConnectionCommand.CanExecute = true;
        }
        private bool CanMoveToNextPageInternal()
        {
            return Application.Current.Dispatcher.Invoke(CanMoveToNextPageInternalInvokation);
        }
        private bool CanMoveToNextPageInternalInvokation()
        {
            // Rejects an empty interval and anything that is not an integer, such as "abc" or
            // "1.5", before the timeline is touched.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ExchangeCalendar_InvalidUpdateInterval"],
                    Translation.Current["Dialog_Information"],
                    MessageButtons.Ok);
                return false;
            }

            if (TryCreateAndAddTimeline())
                return true;
            // A failure other than the no-calendar case shows the connection status, which carries
            // Error. The no-calendar case keeps it hidden because its own message is already
            // showing.
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
            return false;
        }
    }
}
