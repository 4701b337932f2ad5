/*
 * Registers Google Calendar with the host when the plugin is constructed. The constructor adds a
 * timeline type and its factory under TimelineTypeName, then a source type plus its activity
 * fetcher, add-timeline view model factory and day view loader, all keyed by SourceTypeName.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	/// <summary>
	/// Both names hold the same string, so the timeline type and source type share one key.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	private const string GoogleCalendarName = "ManicTime.Plugin.GoogleCalendar.Name";

	public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
	{
		// The display name is read from the translator each time it is requested; multiple
		// timeline instances are allowed.
		TimelineType timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(GoogleCalendarName)).WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "Google Calendar", (Timeline t) => t.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Listed among online sources in the add-timeline wizard, with a help topic attached.
		sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(GoogleCalendarName), SourceTypeWizardIndex.Online).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
	}
}
