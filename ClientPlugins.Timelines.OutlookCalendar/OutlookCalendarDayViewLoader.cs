/*
 * Loads Outlook calendar events for the day view on a background work item and reports them
 * through onLoadComplete. BeginLoad returns at once, and the callback runs on the worker thread.
 * Each timeline is loaded and reported on its own. So the callback can fire once per timeline,
 * each time with a one-entry dictionary. That entry holds either the events with no folders, or a
 * null result together with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    GlobalAppSettings globalAppSettings) : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // Per-timeline handler, so a failed cast or import for one timeline does not
                    // stop the others from loading.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                        // The from and to times are passed through unchanged. The day start shift
                        // is read from a fresh settings snapshot for each timeline. If
                        // onLoadComplete itself throws here, the catch below reports that timeline
                        // a second time with a null result.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                            a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                fromLocalTime, toLocalTime, (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift()), Array.Empty<Folder>(), null)),
                            null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // Reports the failure for this timeline only; the loop then moves on to
                        // the next key.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when something escapes the inner handler, such as onLoadComplete
                // throwing inside that catch. It then reports null for every timeline, including
                // ones already delivered.
                ApplicationLog.WriteError(ex);
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
