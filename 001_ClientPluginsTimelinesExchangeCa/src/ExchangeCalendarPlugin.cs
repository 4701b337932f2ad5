using Oblatix.CyveTor.Client.ActivityTimelines; 
using Oblatix.CyveTor.Client.Plugins; 
using Oblatix.CyveTor.Client.Views; 
using Oblatix.CyveTor.Client.Views.DayView; 
using Oblatix.CyveTor.Common; 
using Oblatix.CyveTor.Plugins; 
using Oblatix.CyveTor.Plugins.Activities; 
using Oblatix.CyveTor.Plugins.Timelines; 
using Oblatix.CyveTor.Shared.Plugins; 
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager; 
using System; 
namespace ClientPlugins.Timelines.ExchangeCalendar; 
[Plugin]
public class ExchangeCalendarPlugin
{
	private const string NameTranslationKey = "CyveTor.Plugin.ExchangeCalendar.Name";

	public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
	{
		TimelineType timelineType = new TimelineType(pluginContext.Spec, "ExchangeCalendar/0", () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimelineFactory("ExchangeCalendar/0", () => new ExchangeCalendarTimeline(timelineType, "CyveTor/ExchangeCalendar", "Office 365", (Timeline t) => t.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimeline(timelineType);
		timelineTypeRegistry.RegisterTimelineEntityFactory("ExchangeCalendar/0", () => new SingleGroupActivity());
		sourceTypeRegistry.RegisterSourceType(new SourceType("ExchangeCalendar/0", () => translator.GetTranslation((string?)"CyveTor.Plugin.ExchangeCalendar.AddFormTitle"), (SourceTypeWizardIndex)1).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path((ResourcePath?)"resource://ClientPlugins.Timelines.ExchangeCalendar/Resources/Office365-Timeline.png")
			.WithGetDescription(() => translator.GetTranslation((string?)"CyveTor.Plugin.ExchangeCalendar.ADescription")));
		sourceTypeRegistry.RegisterActivityFetcher("ExchangeCalendar/0", (IActivityFetcher)(object)exchangeCalendarActivityFetcher);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ExchangeCalendar/0", (Func<WizardModel<TimelineEditorWizardState>>?)createAddExchangeCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterDayViewLoader("ExchangeCalendar/0", (IDayViewLoader)(object)loader);
	}
}
