using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string TranslationTimelineName = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
