/*
 * Turns calendar events into ManicTime activities for the range from–to, using one of two back
 * ends depending on what the timeline stores. A timeline with both Username and Password
 * properties is read through the Exchange web service with the decrypted password. Any other
 * timeline needs an access token and is read through the Office 365 calendar service. Both paths
 * fetch a window one day wider on each side, then filter and clip the items, build display names
 * from subject, location and categories, and attach each activity to a group from the supplied
 * factory.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi; 
using Exchange365WS; 
using Finkit.ManicTime.Plugins.Activities; 
using Finkit.ManicTime.Plugins.Groups; 
using Finkit.ManicTime.Shared.DayStartShifting; 
using Finkit.ManicTime.Shared.Helpers; 
using Finkit.ManicTime.Shared.Reporting.ActivityReport; 
using ManicTime.Office365Calendar; 
using ManicTime.Office365Calendar.Models; 
using System; 
using System.Collections.Generic; 
using System.Linq; 
namespace ClientPlugins.Timelines.ExchangeCalendar; 

public static class ExchangeCalendarImporter
{
	public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
	{
		if (!timeline.Properties.TryGetValue("Password", out var password) || !timeline.Properties.TryGetValue("Username", out var username))
		{
			// This branch runs when either credential property is missing, and the token path then
			// throws if there is no access token.
			if (timeline.AccessToken == null)
			{
                throw new Exception("ExchangeCalendarImporter.GetEvents Expected timeline.AccessToken to be non-null");
			}

			// The range is padded by a day on each side so that events crossing its edges are
			// fetched; the filtering below trims them back. Result blocks on the async call, so
			// any failure arrives wrapped in an AggregateException.
			CalendarWithItems[] result = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1.0), to.AddDays(1.0), timeline).ToArrayAsync().Result;
			Office365TimeZone timeZoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;
			return GetActivitiesWithOffice365Api(getNewActivity, getNewGroup, result, from, to, dayStartShift, timeZoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
		}

		IEnumerable<CalendarItemType> calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from.AddDays(-1.0), to.AddDays(1.0));
		return GetActivitiesWithExchangeApi(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);

    }

	private static Activity[] GetActivitiesWithOffice365Api(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] items, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool filterOutCalendarId)
	{
		// Throws TimeZoneNotFoundException when the mailbox time zone id is not known on this
		// machine.
		var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
		var list = new List<Activity>();
		foreach (CalendarWithItems calendarWithItem in items)
		{
			// When SelectedCalendars.IsNullOrEmpty() holds, every calendar gets a group with the
			// same fixed name; otherwise each calendar gets a group named and coloured after it.
			Group group = ((!filterOutCalendarId) ? NewCalendarGroup(getNewGroup(), calendarWithItem.Calendar.Name, calendarWithItem.Calendar.Color) : NewGroup(getNewGroup()));
			foreach (CalendarItem calendarItem in calendarWithItem.Items)
			{
				// An all-day item is kept only if its start equals from shifted by the day-start
				// offset. This drops the all-day events of neighbouring days that the padded fetch
				// brought in.
				if (calendarItem.IsAllDay && dayStartShift.GetShiftedTime(from) != calendarItem.Start.DateTime)
				{
					continue;
				}
				Office365CalendarItemStartEnd times = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, dayStartShift.GetShiftedTime(from), dayStartShift.GetShiftedTime(to));
				// A timed item for which GetTimes returns null is skipped. All-day items go on
				// regardless, because their span comes from from and to below.
				if (!calendarItem.IsAllDay && times == null)
				{
					continue;
				}
				Activity activity = getNewActivity();
				activity.SourceId = calendarItem.Id;
				// For example, subject "Standup", location "Room 1" and categories Blue and Work
				// give "Standup [Room 1] {Blue, Work}". An empty location or an empty category
				// list adds nothing.
				activity.DisplayName = calendarItem.Subject + ((!string.IsNullOrEmpty(calendarItem.Location?.DisplayName)) ? (" [" + calendarItem.Location.DisplayName + "]") : "") + ((calendarItem.Categories != null && calendarItem.Categories.Count > 0) ? (" {" + string.Join(", ", calendarItem.Categories) + "}") : "");
				activity.Group = group;
				if (calendarItem.IsAllDay)
				{
					// An all-day item covers the whole requested range and is marked inactive.
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else
				{
					activity.StartTime = times.StartTime;
					activity.EndTime = times.EndTime;
				}
				string subject = calendarItem.Subject;
				activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);
				activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);
				list.Add(activity);
			}
		}
		return list.ToArray();
	}

	private static Activity[] GetActivitiesWithExchangeApi(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
	{
		// In this path all items share a single "Office 365" group.
		Group group = getNewGroup();
		group.DisplayName = "Office 365";
		group.DisplayKey = group.DisplayName;
		group.Color = ColorHelper.RgbValuesToColor(128, 114, 219);
		group.SourceId = group.DisplayName;
		List<Activity> list = new List<Activity>();
		foreach (CalendarItemType calendarItemType in calendarItems)
		{
			// Same all-day rule as the Office 365 path, with the item start converted to local
			// time first.
			if (calendarItemType.IsAllDayEvent && dayStartShift.GetShiftedTime(from) != calendarItemType.Start.ToLocalTime())
			{
				continue;
			}
			// A timed item must overlap the range. One that ends exactly at from or starts exactly
			// at to is dropped.
			if (!calendarItemType.IsAllDayEvent && (calendarItemType.End.ToLocalTime() <= from || calendarItemType.Start.ToLocalTime() >= to))
			{
				continue;
			}
			Activity activity = getNewActivity();
			activity.SourceId = calendarItemType.ItemId.Id;
			activity.DisplayName = calendarItemType.Subject + ((!string.IsNullOrEmpty(calendarItemType.Location)) ? (" [" + calendarItemType.Location + "]") : "") + ((calendarItemType.Categories != null && calendarItemType.Categories.Length != 0) ? (" {" + string.Join(", ", calendarItemType.Categories) + "}") : "");
			activity.Group = group;
			if (calendarItemType.IsAllDayEvent)
			{
				activity.StartTime = from;
				activity.EndTime = to;
				activity.IsActive = false;
			}
			else
			{
				// Clips the item to the range. For a range of 00:00–24:00, an item running from
				// 23:00 to 01:00 the next day becomes 23:00–24:00.
				activity.StartTime = ((from > calendarItemType.Start.ToLocalTime()) ? from : calendarItemType.Start.ToLocalTime());
				activity.EndTime = ((to < calendarItemType.End.ToLocalTime()) ? to : calendarItemType.End.ToLocalTime());
			}
			string subject = calendarItemType.Subject;
			activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);
			activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);
			list.Add(activity);
		}
		return list.ToArray();
	}

	/// <summary>
	/// Fills the generic group used when calendars are not told apart, with a fixed name, source id
	/// and default colour.
	/// </summary>
	private static Group NewGroup(this Group group)
	{
		group.DisplayName = "Office 365 Calendar";
		group.DisplayKey = group.DisplayName;
		group.Color = ColorHelper.RgbValuesToColor(128, 114, 219);
		group.SourceId = "Office 365 Calendar";
		return group;
	}

	/// <summary>
	/// SourceId is the calendar name, so two calendars with the same name produce groups with equal
	/// SourceId. A null colour falls back to the same default RGB as the generic group.
	/// </summary>
	private static Group NewCalendarGroup(this Group group, string name, string? color)
	{
		group.DisplayName = name;
		group.DisplayKey = group.DisplayName;
		group.Color = ((color != null) ? color.ToRgb() : ColorHelper.RgbValuesToColor(128, 114, 219));
		group.SourceId = name;
		return group;
	}
}
