/*
 * Tests the Office 365 calendar timeline from end to end through a plug-in host. The constructor
 * writes two JSON mailbox files into a per-test temporary folder and publishes their paths through
 * environment variables. Each test then builds a timeline from JSON settings and reads activities
 * through the registry's fetcher or the host's day loader. It compares them as formatted strings,
 * so the expected text also fixes grouping, clipping, ordering and display-name decoration. Two
 * paths are covered: token-based timelines that read selected calendars, and a
 * user-name-and-password timeline that reads the second file.
 */
using Example;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json;

namespace Tests;

/// <summary>The Office 365 timeline: its fetcher and day-view loader over the data-access stand-in, and the legacy EWS path.</summary>
public sealed class ExchangeCalendarTests : IDisposable
{
    /// <summary>
    /// This JSON prefix has no closing brace, so each test completes it with either "}" or a
    /// ",\"SelectedCalendars\":[...]}" tail.
    /// </summary>
    private const string Token = """{"AccessToken":"token-1","ValidUntilUtc":"2030-01-01T00:00:00Z","SerializedTokenCache":[]""";
    /// <summary>
    /// Event times are written in the machine's own zone, so expected strings such as "10 09:00"
    /// hold on any machine without conversion.
    /// </summary>
    private static readonly string Zone = TimeZoneInfo.Local.Id;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("office365").FullName;
    private readonly PluginHost _host;

    public ExchangeCalendarTests()
    {
        _host = PluginHost.Load(_dir, "ClientPlugins.Timelines.ExchangeCalendar");
        // Environment variables are process-wide, so the path set here is seen by whichever test
        // reads it next. The file's "token-1" is the token that the refused-token test
        // deliberately does not match.
        Environment.SetEnvironmentVariable("OFFICE365_CALENDAR_DATA", Write("mailbox.json", new
        {
            AccessToken = "token-1",
            TimeZone = Zone,
            Calendars = new object[]
            {
                new { Id = "cal-work", Name = "Work", Color = "#3366CC", IsDefault = true, Items = new[]
                {
                    Item("Standup", "2026-03-10T09:00", "2026-03-10T09:30", location: "Room 1", categories: ["Team", "Daily"]),
                    Item("Offsite", "2026-03-10T00:00", "2026-03-11T00:00", allDay: true),
                    Item("Release night", "2026-03-10T22:00", "2026-03-11T02:00"),
                    Item("Planning", "2026-03-09T10:00", "2026-03-09T11:00"),
                    Item("New York call", "2026-03-11T09:00", "2026-03-11T10:00", zone: "America/New_York"),
                } },
                new { Id = "cal-home", Name = "Home", Color = (string)null, IsDefault = false, Items = new[] { Item("Dentist", "2026-03-10T15:00", "2026-03-10T16:00") } },
            },
        }));
        // Start and End are converted from local 13:00 to UTC here, so the legacy path is expected
        // to turn them back into local 13:00.
        Environment.SetEnvironmentVariable("EXCHANGE_MAILBOX_DATA", Write("ews.json", new
        {
            Username = "me@example.org",
            Password = "secret",
            Items = new[] { new { ItemId = new { Id = "w1" }, Subject = "Budget review", Start = new DateTime(2026, 3, 10, 13, 0, 0, DateTimeKind.Local).ToUniversalTime(), End = new DateTime(2026, 3, 10, 14, 0, 0, DateTimeKind.Local).ToUniversalTime(), Location = "Room 2" } },
        }));
    }

    /// <summary>
    /// Id is set to the subject, which is why SourceId equals "Standup". Without a zone the item
    /// uses the local zone, and a null location stays null rather than becoming an empty
    /// DisplayName object.
    /// </summary>
    private static object Item(string subject, string start, string end, string zone = null, bool allDay = false, string location = null, string[] categories = null) => new
    {
        Id = subject, Subject = subject, IsAllDay = allDay,
        Start = new { DateTime = start, TimeZone = zone ?? Zone }, End = new { DateTime = end, TimeZone = zone ?? Zone },
        Location = location == null ? null : new { DisplayName = location }, Categories = categories,
    };

    private string Write(string name, object content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, JsonConvert.SerializeObject(content));
        return path;
    }

    /// <summary>
    /// Shows only the day of the month and the time, so an event clipped at midnight reads as
    /// "23:59" on its own day.
    /// </summary>
    private static string Show(Finkit.ManicTime.Plugins.Activities.Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName}";

    /// <summary>
    /// Enumerates every day from `from` to `to` inclusive, converting both dates to day numbers.
    /// </summary>
    private string[] Activities(string timelineJson, string from, string to)
    {
        var timeline = _host.CreateTimeline("ExchangeCalendar/0", timelineJson);
        return _host.Registry.GetActivityFetcher(timeline)
            .Enumerate(timeline, DateOnly.Parse(from).DayNumber, DateOnly.Parse(to).DayNumber, "", DefaultNodeBehavior.Collapsed)
            .Select(Show).ToArray();
    }

    [Fact]
    public void FetcherGivesADaysEventsOfTheSelectedCalendarsInTheirGroup()
    {
        var timeline = _host.CreateTimeline("ExchangeCalendar/0", Token + ""","SelectedCalendars":["cal-work"]}""");
        var activities = _host.Registry.GetActivityFetcher(timeline)
            .Enumerate(timeline, new DateOnly(2026, 3, 10).DayNumber, new DateOnly(2026, 3, 10).DayNumber, "", DefaultNodeBehavior.Collapsed).ToArray();

        // Planning (day 9) and New York call (day 11) fall outside day 10 and are absent. Release
        // night is cut at 23:59, the all-day Offsite spans 00:00–23:59, and the location and
        // categories appear in the display name as [..] and {..}.
        Assert.Equal(["10 09:00-10 09:30 Work Standup [Room 1] {Team, Daily}", "10 00:00-10 23:59 Work Offsite", "10 22:00-10 23:59 Work Release night"],
            activities.Select(Show));
        // The calendar's "#3366CC" hex string becomes the integer colour 0x3366CC on the group.
        Assert.Equal(0x3366CC, activities[0].Group.Color);
        Assert.Equal(("Standup", false), (activities[0].SourceId, activities[1].IsActive));
    }

    [Fact]
    public void EventsShowOnEachDayTheyOverlapClippedToItAllDayOnesOnlyOnTheirOwnAndOtherZonesInLocalTime()
    {
        // New York's 09:00 is converted to local time at run time, so the expected string matches
        // whatever zone the test machine uses.
        var newYork = TimeZoneInfo.ConvertTime(new DateTime(2026, 3, 11, 9, 0, 0), TimeZoneInfo.FindSystemTimeZoneById("America/New_York"), TimeZoneInfo.Local);

        var activities = Activities(Token + ""","SelectedCalendars":["cal-work"]}""", "2026-03-09", "2026-03-11");

        // Days come latest first. Release night appears on both days it overlaps, and the all-day
        // Offsite, whose end is day 11 at 00:00, appears only on day 10.
        Assert.Equal([
            "11 00:00-11 02:00 Work Release night", $"{newYork:dd HH:mm}-{newYork.AddHours(1):dd HH:mm} Work New York call",
            "10 09:00-10 09:30 Work Standup [Room 1] {Team, Daily}", "10 00:00-10 23:59 Work Offsite", "10 22:00-10 23:59 Work Release night",
            "09 10:00-09 11:00 Work Planning"], activities);
    }

    [Fact]
    public void NoSelectedCalendarGivesTheDefaultOneAndACalendarWithoutColourGetsTheDefaultColour()
    {
        // Without SelectedCalendars, the IsDefault calendar (cal-work) is read, but its group is
        // named "Office 365 Calendar" instead of "Work".
        Assert.All(Activities(Token + "}", "2026-03-10", "2026-03-10"), a => Assert.Contains(" Office 365 Calendar ", a));
        Assert.Equal(3, Activities(Token + "}", "2026-03-10", "2026-03-10").Length);

        var timeline = _host.CreateTimeline("ExchangeCalendar/0", Token + ""","SelectedCalendars":["cal-home"]}""");
        var dentist = Assert.Single(_host.Registry.GetActivityFetcher(timeline).Enumerate(timeline, new DateOnly(2026, 3, 10).DayNumber, new DateOnly(2026, 3, 10).DayNumber, "", DefaultNodeBehavior.Collapsed));
        // cal-home has a null Color, so its group takes the fixed colour 0x8072DB.
        Assert.Equal(("Home", 0x8072DB), (dentist.Group.DisplayName, dentist.Group.Color));
    }

    [Fact]
    public void DayViewLoaderGivesTheDayAndReportsARefusedToken()
    {
        var timeline = _host.CreateTimeline("ExchangeCalendar/0", Token + ""","SelectedCalendars":["cal-work","cal-home"]}""");

        // The end is one tick before midnight, so the window covers exactly day 10.
        var (result, error) = _host.LoadDay(timeline, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11).AddTicks(-1));

        Assert.Null(error);
        Assert.Equal(["10 09:00-10 09:30 Work Standup [Room 1] {Team, Daily}", "10 15:00-10 16:00 Home Dentist", "10 00:00-10 23:59 Work Offsite", "10 22:00-10 23:59 Work Release night"],
            result.Activities.Select(Show));
        // "token-2" differs from the mailbox file's "token-1". The failure comes back in Error,
        // not as a throw, and GetBaseException unwraps any wrapping exception.
        var refused = _host.CreateTimeline("ExchangeCalendar/0", Token.Replace("token-1", "token-2") + "}");
        Assert.IsType<UnauthorizedAccessException>(_host.LoadDay(refused, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11)).Error.GetBaseException());
    }

    [Fact]
    public void LegacyTimelineWithUserNameAndPasswordReadsTheMailboxOverEwsAndFailsOnAnUnsuccessfulResponse()
    {
        // Settings with Username and Password and no AccessToken take the legacy path. Its only
        // item shows under the group "Office 365".
        Assert.Equal(["10 13:00-10 14:00 Office 365 Budget review [Room 2]"],
            Activities("""{"Username":"me@example.org","Password":"secret"}""", "2026-03-09", "2026-03-11"));

        // Unlike the day loader, the fetcher throws, and its message carries the failed response
        // code.
        var error = Assert.ThrowsAny<Exception>(() => Activities("""{"Username":"me@example.org","Password":"wrong"}""", "2026-03-10", "2026-03-10"));
        Assert.Contains("ErrorAccessDenied", error.Message);
    }

    public void Dispose()
    {
        _host.Dispose();
        // Deleting recursively removes both JSON files along with the folder.
        Directory.Delete(_dir, true);
    }
}
