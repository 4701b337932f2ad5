using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi; 
using Exchange365WS; 
using Finkit.ManicTime.Plugins; 
using Finkit.ManicTime.Plugins.Activities; 
using Finkit.ManicTime.Plugins.Groups; 
using Finkit.ManicTime.Shared.DayStartShifting; 
using Finkit.ManicTime.Shared.Helpers; 
using Finkit.ManicTime.Shared.Reporting.ActivityReport; 
using ManicTime.Office365Calendar; 
using ManicTime.Office365Calendar.Models; 
using System; 
using System.Collections.Concurrent; 
using System.Collections.Generic; 
using System.Linq; 
namespace ClientPlugins.Timelines.ExchangeCalendar; 

public static class ExchangeCalendarImporter
{
	public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
	{
		if (!((ConcurrentDictionary<string, object>)(object)timeline.Properties).TryGetValue("Password", out var value) || !((ConcurrentDictionary<string, object>)(object)timeline.Properties).TryGetValue("Username", out var value2))
		{
			if (timeline.AccessToken == null)
			{
                throw new Exception("ExchangeCalendarImporter.GetEvents Expected timeline.AccessToken to be non-null");
			}

			CalendarWithItems[] result = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1.0), to.AddDays(1.0), timeline).ToArrayAsync().Result;
			Office365TimeZone timeZoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;
			return GetActivitiesWithExchangeApi2(getNewActivity, getNewGroup, result, from, to, dayStartShift, timeZoneSetting, ((IEnumerable<string>)timeline.SelectedCalendars).IsNullOrEmpty());
		}

		IEnumerable<CalendarItemType> calendarItems = ExchangeCalendarService.GetCalendarItems((string)value2, decryptPassword((string)value), from.AddDays(-1.0), to.AddDays(1.0));
		return GetActivitiesWithExchangeApi(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);

    }

	private static Activity[] GetActivitiesWithExchangeApi2(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] items, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool filterOutCalendarId)
	{
		var calendarItems = items;
		var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
		var list = new List<Activity>();
		CalendarWithItems[] array = calendarItems;
		for (int i = 0; i < calendarItems.Length; i++)
		{
			CalendarWithItems calendarWithItem = array[i];
			Group group = ((!filterOutCalendarId) ? NewGroup2(getNewGroup(), calendarWithItem.Calendar.Name, calendarWithItem.Calendar.Color) : NewGroup(getNewGroup()));
			CalendarItem[] items2 = calendarWithItem.Items;
			foreach (CalendarItem calendarItem in items2)
			{
				if (calendarItem.IsAllDay && dayStartShift.GetShiftedTime(from) != calendarItem.Start.DateTime)
				{
					continue;
				}
				Office365CalendarItemStartEnd times = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, dayStartShift.GetShiftedTime(from), dayStartShift.GetShiftedTime(to));
				if (!calendarItem.IsAllDay && times == null)
				{
					continue;
				}
				Activity activity = getNewActivity();
				((TimelineEntity)activity).SourceId = calendarItem.Id;
				activity.DisplayName = calendarItem.Subject + ((!string.IsNullOrEmpty(calendarItem.Location?.DisplayName)) ? (" [" + calendarItem.Location.DisplayName + "]") : "") + ((calendarItem.Categories != null && calendarItem.Categories.Count > 0) ? (" {" + string.Join(", ", (List<string>)calendarItem.Categories) + "}") : "");
				activity.Group = group;
				if (calendarItem.IsAllDay)
				{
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
		Group group = getNewGroup();
		group.DisplayName = "Office 365";
		group.DisplayKey = group.DisplayName;
		group.Color = ColorHelper.RgbValuesToColor(128, 114, 219);
		((TimelineEntity)group).SourceId = group.DisplayName;
		List<Activity> list = new List<Activity>();
		foreach (CalendarItemType calendarItemType in calendarItems)
		{
			if (((ItemType)calendarItemType).IsAllDayEvent && dayStartShift.GetShiftedTime(from) != ((DateTime)calendarItemType.Start).ToLocalTime())
			{
				continue;
			}
			if (!((ItemType)calendarItemType).IsAllDayEvent && (((DateTime)calendarItemType.End).ToLocalTime() <= from || ((DateTime)calendarItemType.Start).ToLocalTime() >= to))
			{
				continue;
			}
			Activity activity = getNewActivity();
			((TimelineEntity)activity).SourceId = ((ItemType)calendarItemType).ItemId.Id;
			activity.DisplayName = ((ItemType)calendarItemType).Subject + ((!string.IsNullOrEmpty(calendarItemType.Location)) ? (" [" + calendarItemType.Location + "]") : "") + ((((ItemType)calendarItemType).Categories != null && ((ItemType)calendarItemType).Categories.Length != 0) ? (" {" + string.Join<string>(", ", ((ItemType)calendarItemType).Categories) + "}") : "");
			activity.Group = group;
			if (((ItemType)calendarItemType).IsAllDayEvent)
			{
				activity.StartTime = from;
				activity.EndTime = to;
				activity.IsActive = false;
			}
			else
			{
				activity.StartTime = ((from > ((DateTime)calendarItemType.Start).ToLocalTime()) ? from : ((DateTime)calendarItemType.Start).ToLocalTime());
				activity.EndTime = ((to < ((DateTime)calendarItemType.End).ToLocalTime()) ? to : ((DateTime)calendarItemType.End).ToLocalTime());
			}
			string subject = ((ItemType)calendarItemType).Subject;
			activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);
			activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);
			list.Add(activity);
		}
		return list.ToArray();
	}

	private static Group NewGroup(this Group group)
	{
		group.DisplayName = "Office 365 Calendar";
		group.DisplayKey = group.DisplayName;
		group.Color = ColorHelper.RgbValuesToColor(128, 114, 219);
		((TimelineEntity)group).SourceId = "Office 365 Calendar";
		return group;
	}

	private static Group NewGroup2(this Group group, string name, string? color)
	{
		group.DisplayName = name;
		group.DisplayKey = group.DisplayName;
		group.Color = ((color != null) ? color.ToRgb() : ColorHelper.RgbValuesToColor(128, 114, 219));
		((TimelineEntity)group).SourceId = name;
		return group;
	}
}
