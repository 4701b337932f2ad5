namespace ClientPlugins.Timelines.GoogleCalendar;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Implements the <see cref="IActivityFetcher"/>.
/// </summary>
public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    //--------------------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Creates a new instance of the <see cref="GoogleCalendarActivityFetcher"/> class.
    /// </summary>
    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    //--------------------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Get a list of activities in a date range.
    /// </summary>
    /// <param name="timeline">Timeline definition.</param>
    /// <param name="startDate">Start date.</param>
    /// <param name="endDate">End date.</param>
    /// <param name="query">Search query (what user typed in 'search' box).</param>
    /// <param name="defaultNodeBehavior">Default node behavior.</param>
    /// <returns>Enumerable list of activities within date range.</returns>
    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();

        for (var date = endDate; date >= startDate; date--)
        {
            var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
            var events = this.googleCalendarImporter.GetEvents(
                googleCalendarTimeline.TimelineKey,
                () => this.timelineEntityFactory.Create<Group>(timeline),
                () => this.timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift));
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
