/*
 * Tests the Outlook calendar plug-in where the Outlook COM application isn't available. It checks
 * that timeline settings round-trip from JSON, and that both the fetcher and the day loader fail
 * with PlatformNotSupportedException. It also checks how OutlookGroups picks a group from a
 * category string, and how it keeps a single default group at its end.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;

namespace Tests;

/// <summary>The Outlook timeline's registration, and the category grouping its importer rests on; Outlook itself (COM) can't be had here.</summary>
public class OutlookCalendarTests
{
    [Fact]
    public void PluginRegistersItsTimelineWhoseCalendarsAndCategoryChoiceAreKeptAndItsImporterSaysOutlookCantBeReached()
    {
        using var host = PluginHost.Load(Path.GetTempPath(), "ClientPlugins.Timelines.OutlookCalendar");

        // The cast checks that the registered type creates the concrete timeline class, which is
        // needed to read OutlookCalendars and UseCategories.
        var timeline = (OutlookCalendarTimeline)host.CreateTimeline(OutlookCalendarPlugin.TimelineTypeName,
            """{"OutlookCalendars":[{"Name":"Team","OutlookCalendarId":"folder-1","Color":255}],"UseCategories":true}""");

        Assert.Equal(("Team", "folder-1", 255, true), (timeline.OutlookCalendars[0].Name, timeline.OutlookCalendars[0].OutlookCalendarId, timeline.OutlookCalendars[0].Color, timeline.UseCategories));
        var fetcher = host.Registry.GetActivityFetcher(timeline);
        // The fetcher throws while enumerating, and its message names the COM class
        // "Outlook.Application".
        Assert.Contains("Outlook.Application", Assert.Throws<PlatformNotSupportedException>(() => fetcher.Enumerate(timeline, 1, 1, "", DefaultNodeBehavior.Collapsed).ToArray()).Message);
        // The day loader reports the same failure in Error instead of throwing.
        Assert.IsType<PlatformNotSupportedException>(host.LoadDay(timeline, DateTime.Today, DateTime.Today.AddDays(1)).Error);
    }

    [Fact]
    public void GroupIsTheFirstCategorysGroupElseTheDefaultOneWhichReplacesTheEarlierDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Travel" }, new Group { DisplayName = "Team" } };
        // Before any default is set, an unmatched lookup throws exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => groups.GetGroup("Team"));

        var calendar = new Group { DisplayName = "Calendar" };
        var otherCalendar = new Group { DisplayName = "Other calendar" };
        groups.SetDefaultGroup(calendar);
        // The second call replaces the first default, as the final list shows.
        groups.SetDefaultGroup(otherCalendar);

        // "Team; Travel" resolves to the group of its first category, Team, at index 1.
        Assert.Same(groups[1], groups.GetGroup("Team; Travel"));
        Assert.Same(otherCalendar, groups.GetGroup("Unknown"));
        Assert.Same(otherCalendar, groups.GetGroup(""));
        // The default is appended after the category groups, and the replaced default is gone.
        Assert.Equal(["Travel", "Team", "Other calendar"], groups.Select(g => g.DisplayName));
    }
}
