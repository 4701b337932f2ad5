using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	private const string GoogleCalendarName = "ManicTime.Plugin.GoogleCalendar.Name";
}
