/*
 * Registers the calendar timeline with the host when the plugin is constructed. Under the single
 * key "ExchangeCalendar/0" it registers a timeline type, factories for the timeline and its
 * entities, a source type for the add-timeline wizard, the activity fetcher, the add-timeline view
 * model factory and the day-view loader. Injected services supply translations and the components
 * being registered.
 */
using Finkit.ManicTime.Client.ActivityTimelines; 
using Finkit.ManicTime.Common; 
using Finkit.ManicTime.Plugins; 
using Finkit.ManicTime.Plugins.Activities; 
using Finkit.ManicTime.Plugins.Timelines; 
using Finkit.ManicTime.Shared.Plugins; 
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager; 
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using System; 
namespace ClientPlugins.Timelines.ExchangeCalendar; 
[Plugin]
public class ExchangeCalendarPlugin
{
	private const string NameTranslationKey = "CyveTor.Plugin.ExchangeCalendar.Name";

	public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
	{
		// The display name is translated lazily through the lambda, and the type allows several
		// timeline instances at once.
		TimelineType timelineType = new TimelineType(pluginContext.Spec, "ExchangeCalendar/0", () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(true);
		// Each new timeline gets the source type name, "Office 365" and a display name taken from
		// its type's default.
		timelineTypeRegistry.RegisterTimelineFactory("ExchangeCalendar/0", () => new ExchangeCalendarTimeline(timelineType, "CyveTor/ExchangeCalendar", "Office 365", (Timeline t) => t.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimeline(timelineType);
		timelineTypeRegistry.RegisterTimelineEntityFactory("ExchangeCalendar/0", () => new SingleGroupActivity());
		// Listed among online sources in the wizard, with a help topic, an embedded icon and a
		// lazily translated description.
		sourceTypeRegistry.RegisterSourceType(new SourceType("ExchangeCalendar/0", () => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.AddFormTitle"), SourceTypeWizardIndex.Online).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path((ResourcePath?)"resource://ClientPlugins.Timelines.ExchangeCalendar/Resources/Office365-Timeline.png")
			.WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.ADescription")));
		sourceTypeRegistry.RegisterActivityFetcher("ExchangeCalendar/0", exchangeCalendarActivityFetcher);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ExchangeCalendar/0", createAddExchangeCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterDayViewLoader("ExchangeCalendar/0", loader);
	}
}
