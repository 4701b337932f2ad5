/*
 * Tests the Google calendar timeline through a plug-in host. Each test instance writes a
 * three-calendar JSON file into its own temporary folder and publishes its path through an
 * environment variable. Timelines are built from an account key plus the calendar ids to show. The
 * fetcher's and day loader's output is compared as formatted strings, so the expected text fixes
 * filtering, clipping, grouping and the parenthesised location. The last test checks that the
 * loader's callback reports a failing timeline separately from a working one.
 */
using System.Collections.Concurrent;
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json;

namespace Tests;

/// <summary>The Google calendar timeline: its fetcher and day-view loader over the library stand-in's calendars file.</summary>
public sealed class GoogleCalendarTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("google").FullName;
    private readonly PluginHost _host;

    public GoogleCalendarTests()
    {
        _host = PluginHost.Load(_dir, "ClientPlugins.Timelines.GoogleCalendar");
        var file = Path.Combine(_dir, "calendars.json");
        File.WriteAllText(file, JsonConvert.SerializeObject(new
        {
            Calendars = new[]
            {
                new { Id = "work", Title = "Work", Color = "#3366CC", Events = new[]
                {
                    Event("Standup", "2026-03-10T09:00", "2026-03-10T09:30", location: "Room 1"),
                    Event("Offsite", "2026-03-10T00:00", "2026-03-11T00:00", allDay: true),
                    Event("Release night", "2026-03-10T22:00", "2026-03-11T02:00"),
                    Event("Planning", "2026-03-09T10:00", "2026-03-09T11:00"),
                } },
                new { Id = "family", Title = "Family", Color = "#33AA55", Events = new[] { Event("School run", "2026-03-10T08:00", "2026-03-10T08:30") } },
                new { Id = "holidays", Title = "Holidays", Color = "#AAAAAA", Events = new[] { Event("Bank holiday", "2026-03-10T00:00", "2026-03-11T00:00", allDay: true) } },
            },
        }));
        // Set after the file is written, so the plug-in never sees a path to a file that doesn't
        // exist yet.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_DATA", file);
    }

    /// <summary>
    /// Id equals the summary, which produces the "work_Standup" SourceId checked below.
    /// </summary>
    private static object Event(string summary, string start, string end, bool allDay = false, string location = null) =>
        new { Id = summary, Summary = summary, Location = location, IsAllDay = allDay, StartTime = start, EndTime = end };

    /// <summary>
    /// Here the location appears in parentheses, as in "Standup (Room 1)".
    /// </summary>
    private static string Show(Activity a) => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName}";

    /// <summary>
    /// Serializes the settings the timeline type reads: an account key and the ids of the calendars
    /// to show.
    /// </summary>
    private Timeline Timeline(params string[] calendars) =>
        _host.CreateTimeline(GoogleCalendarPlugin.TimelineTypeName, JsonConvert.SerializeObject(new { TimelineKey = "account-1", CalendarsToShow = calendars }));

    [Fact]
    public void FetcherAndLoaderGiveADaysEventsOfTheChosenCalendarsEachInItsGroup()
    {
        var timeline = Timeline("work", "family");
        var day = new DateOnly(2026, 3, 10).DayNumber;

        var activities = _host.Registry.GetActivityFetcher(timeline).Enumerate(timeline, day, day, "", DefaultNodeBehavior.Collapsed).ToArray();
        var (loaded, error) = _host.LoadDay(timeline, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11).AddTicks(-1));

        // This is the fetcher's order: Offsite and Release night come before Standup even though
        // Standup is first in the file, and family's event comes last.
        string[] expected = ["10 00:00-10 23:59 Work Offsite", "10 22:00-10 23:59 Work Release night", "10 09:00-10 09:30 Work Standup (Room 1)", "10 08:00-10 08:30 Family School run"];
        Assert.Equal(expected, activities.Select(Show));
        Assert.Null(error);
        // The loader's order isn't fixed here, so both sides are sorted before comparison.
        Assert.Equal(expected.OrderBy(a => a), loaded.Activities.Select(Show).OrderBy(a => a));
        // An end of exactly midnight, not one tick before, still yields day 10's events.
        Assert.Contains("10 09:00-10 09:30 Work Standup (Room 1)", _host.LoadDay(timeline, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11)).Result.Activities.Select(Show));
        // Distinct leaves one (colour, source id) pair per calendar, in first-seen order. The
        // group's SourceId is the calendar id and its colour is the parsed hex value.
        Assert.Equal([(0x3366CC, "work"), (0x33AA55, "family")], activities.Select(a => (a.Group.Color, a.Group.SourceId)).Distinct());
        // The activity's SourceId joins the calendar id and the event id with an underscore.
        Assert.Equal("work_Standup", activities[2].SourceId);
    }

    [Fact]
    public void EventsShowOnTheDaysTheyOverlapClippedAndAllDayOnesOnlyOnTheirOwn()
    {
        var timeline = Timeline("work");

        var activities = _host.Registry.GetActivityFetcher(timeline)
            .Enumerate(timeline, new DateOnly(2026, 3, 9).DayNumber, new DateOnly(2026, 3, 11).DayNumber, "", DefaultNodeBehavior.Collapsed);

        // Latest day first, as in the fetcher test above. Release night is split across the two
        // days it overlaps, and the all-day Offsite shows only on day 10.
        Assert.Equal([
            "11 00:00-11 02:00 Work Release night",
            "10 00:00-10 23:59 Work Offsite", "10 22:00-10 23:59 Work Release night", "10 09:00-10 09:30 Work Standup (Room 1)",
            "09 10:00-09 11:00 Work Planning"], activities.Select(Show));
    }

    [Fact]
    public void LoaderReportsTheErrorOfOneTimelineAndStillAnswersTheOthers()
    {
        var good = Timeline("family");
        // A timeline of an unrelated type that this loader can't read.
        var broken = new Timeline(new TimelineType("other", "other", () => "other"), "other", "other", t => "other");
        // The callback may run on another thread, so answers go into a thread-safe queue that the
        // test can wait on.
        var answers = new BlockingCollection<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();

        // The callback is expected to run once per timeline, with the broken timeline (inserted
        // first) answered first.
        _host.Registry.GetDayViewLoader(good).BeginLoad(new Dictionary<Timeline, object> { [broken] = 0, [good] = 0 },
            new DateTime(2026, 3, 10), new DateTime(2026, 3, 11).AddTicks(-1), (results, error) => answers.Add((results, error)));

        // Each wait gives up after 10 seconds, so a missing callback fails the test instead of
        // hanging it.
        Assert.True(answers.TryTake(out var first, 10000));
        Assert.True(answers.TryTake(out var second, 10000));
        // The broken timeline's answer maps it to null and carries the exception, and the good
        // timeline still gets its own answer afterwards.
        Assert.Null(first.Item1[broken]);
        Assert.NotNull(first.Item2);
        Assert.Null(second.Item2);
        Assert.Equal(["10 08:00-10 08:30 Family School run"], second.Item1[good].Activities.Select(Show));
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_dir, true);
    }
}
