/*
 * Turns Google Calendar events into timeline activities. GetEvents blocks on the calendar service,
 * creates one group per returned calendar, drops timed events that lie wholly outside the
 * requested window, and builds an activity for each remaining event, clipped to that window. The
 * createGroup and createActivity callbacks supply the empty objects to fill, so the caller decides
 * their concrete types.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService calendarService = googleCalendarService;
    private readonly GlobalAppSettings appSettings = globalAppSettings;

	public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
	{
		// Blocks on the asynchronous fetch via Result, so this method stalls its calling thread
		// until the service answers.
		List<CalendarEventGroup> grouppedEvents = calendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

		return grouppedEvents
			 .SelectMany(a =>
			 {
				 // A group is created for every calendar group returned, even one whose events are
				 // all filtered out below.
				 Group group = createGroup();
				 group.Color = a.Color;
				 DayStartShift dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
				 group.SourceId = a.Id;
				 group.DisplayName = a.Title;
				 group.DisplayKey = group.DisplayName;

				 return a.CalendarEvents
					 .Where(a =>
					 {
						 // All-day events are always kept; a timed event is dropped only when it
						 // starts after the shifted end or ends before the shifted start.
						 if (a.IsAllDay == false &&
							 (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) > to.AsStartDate(dayStartShift) ||
							 DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) < from.AsStartDate(dayStartShift)))
						 {
							 return false;
						 }

						 return true;
					 })
					 .Select(a =>
					 {
						 Activity activity = createActivity();
						 // Prefixing the group id keeps activity source ids distinct across
						 // calendars that may reuse event ids.
						 activity.SourceId = group.GroupId + "_" + a.Id;
						 // Location is appended in parentheses only when present, e.g. "Standup
						 // (Room 4)".
						 activity.DisplayName = a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : " (" + a.Location + ")");
						 activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(a.Description);
						 activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(a.Description);

						 // All-day events span the whole requested window; timed events are
						 // clipped, so an event from 8:00 to 10:00 with from at 9:00 becomes 9:00
						 // to 10:00.
						 if (a.IsAllDay)
						 {
							 activity.StartTime = from;
							 activity.EndTime = to;
						 }
						 else
						 {
							  activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
							  activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
						 }

						 activity.Group = group;
						 activity.IsActive = false;

						 return activity;
					 });
			 })
			 .ToArray();
	}
}
