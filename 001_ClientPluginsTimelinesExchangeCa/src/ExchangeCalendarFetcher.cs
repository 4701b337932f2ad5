using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Attributes;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.EnvironmentHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Timelines.ExchangeCalendar.Settings;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate,
            int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);

            var isAadFlow = _globalAppSettings.Get(GlobalAppSettingNames.IsManicTimeAadFlow, false);
            CalendarData calendarData;
            if (isAadFlow)
            {
                calendarData =
                     SettingsHandler.GetGraphCalendarData(_credentials, timeline);
            }
            else
            {
                calendarData =
                   SettingsHandler.GetCalendarData(_credentials, timeline);
            }

            var settings = CalendarSettingsHandler.Load(calendarData.Stream);

            // Always refresh a lot of days around the last date range query
            var refreshDaysAroundLastQuery = _ipe.ReadV2(settings.Settings.RefreshDaysAroundLastQueryResource,
                                                          GlobalSettingsStrings.DefaultRefreshDaysAroundLastQuery.ToString()).asInt() + 2;

            var loadedTimelines =
                _ipe.ReadV2(settings.Settings.ResourceLoadedTimelines, "24F8F09D-CBAC-419C-BBB9-8DEE7EDA04C0");
            bool loadedBefore = loadedTimelines.Contains(timeline.Key.ToString());
            _ipe.WriteV2(settings.Settings.ResourceLoadedTimelines, $"{timeline.Key}|{loadedTimelines}");

            var calendarActivities =
                _office365CalenderService.GetCalendarActivitiesForTimelineAsync(
                    settings.Settings.CredentialsGrantType, calendarData,
                    timeline,
                    startDate,
                    endDate,
                    _globalAppSettings,
                    ipe: _ipe, refreshDaysAroundLastQuery,
                    groupFactory,
                    activityFactory,
                    3 * 5, loadedBefore).Result;

            foreach (var activity in calendarActivities.OrderBy(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }

    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
                {
                    Exception exception = null;
                    Dictionary<Timeline, DayViewLoadResult> result;
                    try
                    {
                        var fromDate = TimeUtil.GetDayFirstDateTime(fromLocalTime).ToYMD();
                        var toDate = TimeUtil.GetDayFirstDateTime(toLocalTime).ToYMD();

                        var dict = new Dictionary<Timeline, DayViewLoadResult>();
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            var isAadFlow = _globalAppSettings.Get(GlobalAppSettingNames.IsManicTimeAadFlow, false);
                            CalendarData calendarData;
                            if (isAadFlow)
                            {
                                calendarData =
                                    SettingsHandler.GetGraphCalendarData(_credentials, timeline);
                            }
                            else
                            {
                                calendarData =
                                    SettingsHandler.GetCalendarData(_credentials, timeline);
                            }

                            var settings = CalendarSettingsHandler.Load(calendarData.Stream);

                            // Always refresh a lot of days around the last date range query
                            var refreshDaysAroundLastQuery = _ipe.ReadV2(settings.Settings.RefreshDaysAroundLastQueryResource,
                                                                          GlobalSettingsStrings.DefaultRefreshDaysAroundLastQuery.ToString()).asInt() + 2;

                            var loadedTimelines =
                            _ipe.ReadV2(settings.Settings.ResourceLoadedTimelines, "24F8F09D-CBAC-419C-BBB9-8DEE7EDA04C0");
                            bool loadedBefore = loadedTimelines.Contains(timeline.Key.ToString());
                            _ipe.WriteV2(settings.Settings.ResourceLoadedTimelines, $"{timeline.Key}|{loadedTimelines}");

                            var calendarActivities =
                                _office365CalenderService.GetCalendarActivitiesForTimelineAsync(
                                    settings.Settings.CredentialsGrantType, calendarData,
                                    timeline,
                                    fromDate,
                                    toDate,
                                    _globalAppSettings,
                                    ipe: _ipe, refreshDaysAroundLastQuery,
                                    () => _timelineEntityFactory.Create<Group>(timeline),
                                    () => _timelineEntityFactory.Create<Activity>(timeline),
                                    3 * 5, loadedBefore).Result;
                            var activities = calendarActivities.OrderBy(a => a.EndTime).ToArray();
                            dict[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                        }
                        result = dict;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        result = null;
                    }
                    onLoadComplete(result, exception);
                });
        }
    }
}
