/*
 * Loads Google Calendar events for a day view on a background work item and reports each timeline
 * separately through onLoadComplete. For each timeline key, it asks the importer for events
 * between the given local times, using factories that create groups and activities tied to that
 * timeline, and wraps them in a result with no folders. If one timeline fails, that timeline is
 * reported with a null result and the exception, and the loop moves on to the next.
 */
namespace ClientPlugins.Timelines.GoogleCalendar;

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Implements <see cref="IDayViewLoader"></see>.
/// </summary>
public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    /// <summary>
    /// Creates a new instance of the <see cref="GoogleCalendarDayViewLoader"/> class.
    /// </summary>
    public GoogleCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    /// <inheritdoc />
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once, so onLoadComplete runs on the worker thread, called once for
        // each timeline it reaches.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        onLoadComplete(
                            new[] { timeline }.ToDictionary(a => a, a =>
                               {
                                   // Any other timeline type throws InvalidCastException here, and
                                   // the inner catch reports only this timeline as failed.
                                   var googleCalendarTimeline = (GoogleCalendarTimeline)a;
                                   var events = this.googleCalendarImporter.GetEvents(
                                       googleCalendarTimeline.TimelineKey,
                                       () => this.timelineEntityFactory.Create<Group>(timeline),
                                       () => this.timelineEntityFactory.Create<Activity>(timeline),
                                       googleCalendarTimeline.CalendarsToShow,
                                       fromLocalTime,
                                       toLocalTime);
                                   return new DayViewLoadResult(events, new Folder[0], null);
                               }), null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete(
                            new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null),
                            e);
                    }
                }
            }
            catch (Exception e)
            {
                // This catch runs if enumerating the keys fails or if onLoadComplete throws inside
                // the inner catch. It sends null for every timeline, including any already
                // reported.
                onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null),
                        e);
            }
        });
    }
}
