/*
 * Turns calendar events from an Office 365 calendar service into timeline activities, in two ways.
 * ExchangeCalendarActivityFetcher walks day by day and yields each day's events lazily.
 * ExchangeCalendarDayViewLoader loads one time range per timeline on a worker thread and reports
 * through a callback. Both cast the timeline to ExchangeCalendarTimeline and install its
 * credentials globally when it has an access token. They read the day start shift from the
 * settings snapshot and hand ExchangeCalendarImporter.GetEvents entity factories, the calendar
 * service and a decrypt delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// This is an iterator, so the cast, credential setup and imports only run once the caller
        /// starts enumerating; a wrong timeline type throws at that point, not when Enumerate is
        /// called.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate,
            int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The importer calls these factories to create groups and activities tied to this
            // timeline.
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);

            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // Without an access token the global credentials are left as the previous call set
            // them.
            if (exchangeCalendarTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();

            // Days run newest first. With startDate 10 and endDate 12, imports run for days 12, 11
            // and 10, each bounded by that day's start and end shifted by dayStartShift.
            for (var date = endDate; date >= startDate; date--)
            {
                var calendarActivities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                    groupFactory,
                    activityFactory,
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    _office365CalenderService,
                    PasswordProtection.Decrypt,
                    dayStartShift);

                // Sorting happens inside one day only, so end times ascend within a day while the
                // days themselves descend.
                foreach (var activity in calendarActivities.OrderBy(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }

    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once. The import and the onLoadComplete call both happen on the
            // queued worker thread.
            ThreadHelper.QueueUserWorkItem(delegate
                {
                    Exception exception = null;
                    Dictionary<Timeline, DayViewLoadResult> result;
                    try
                    {
                        var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();

                        var dict = new Dictionary<Timeline, DayViewLoadResult>();
                        // Only the keys are used; the timestamp values are ignored. Every key must
                        // be an ExchangeCalendarTimeline or the cast throws.
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                            if (exchangeCalendarTimeline.AccessToken != null)
                                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

                            // Unlike the fetcher, this makes one import over the caller's whole
                            // local range instead of one per day.
                            var calendarActivities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                                    () => _timelineEntityFactory.Create<Group>(timeline),
                                    () => _timelineEntityFactory.Create<Activity>(timeline),
                                    fromLocalTime,
                                    toLocalTime,
                                    _office365CalenderService,
                                    PasswordProtection.Decrypt,
                                    dayStartShift);
                            var activities = calendarActivities.OrderBy(a => a.EndTime).ToArray();
                            // Each result carries the sorted activities, an empty folder array and
                            // null.
                            dict[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                        }
                        result = dict;
                    }
                    catch (Exception e)
                    {
                        // A failure on any timeline discards results already gathered for the
                        // others, so the callback gets a null result with the exception.
                        exception = e;
                        result = null;
                    }
                    // The callback is outside the try, so an exception it throws is not caught
                    // here.
                    onLoadComplete(result, exception);
                });
        }
    }
}
