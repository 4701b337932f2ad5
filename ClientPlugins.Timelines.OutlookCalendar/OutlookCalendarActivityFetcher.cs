/*
 * Produces activities for an Outlook calendar timeline one day at a time, walking from endDate
 * back to startDate. For each day it works out the day's bounds under the configured day start
 * shift. It then asks OutlookCalendarImporter for that window's events, passing factories that
 * create groups and activities tied to this timeline. Results are lazy, so nothing is imported
 * until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher(
    ITimelineEntityFactory timelineEntityFactory,
    GlobalAppSettings globalAppSettings) : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // Throws InvalidCastException for any other timeline type; because this is an iterator,
        // the throw happens on the first MoveNext, not at the call.
        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

        // Read once per enumeration, so every day in this pass uses the same shift.
        var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();
        // Both ends are inclusive, so endDate 3 and startDate 1 give days 3, 2, 1. If startDate is
        // greater than endDate, nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            var startTime = WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift);
            var endTime = WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift);

            var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories, 
                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                startTime, endTime, dayStartShift);

            // Latest day first; within a day, by descending end time.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                yield return activity;
        }
    }
}
