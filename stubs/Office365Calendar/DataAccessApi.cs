// Stand-in for the Office 365 calendar data-access library and the server it asks. It answers from the
// mailbox file that the setting OFFICE365_CALENDAR_DATA names:
// { "AccessToken": "...", "TimeZone": "<the mailbox's time zone>",
//   "Calendars": [ { "Id", "Name", "Color": "#RRGGBB", "IsDefault", "Items": [ <CalendarItem> ] } ] }
// Like the server, it refuses another access token, gives timed items in the mailbox's time zone,
// and gives only the items that overlap the asked range.
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar;

public class DataAccessApi
{
    public Task<Models.Office365Calendar[]> GetCalendars(string accessToken) =>
        Task.FromResult(Read(accessToken).Calendars.Select(c => new Models.Office365Calendar { Id = c.Id, Name = c.Name, Color = c.Color, IsDefault = c.IsDefault }).ToArray());

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Task.FromResult(new Office365TimeZone { TimeZone = Read(accessToken).TimeZone });

    /// <summary>The calendar's items that overlap from..to (local times).</summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        var mailbox = Read(accessToken);
        var mailboxZone = TimeZoneInfo.FindSystemTimeZoneById(mailbox.TimeZone);
        foreach (var item in mailbox.Calendars.Single(c => c.Id == calendarId).Items)
        {
            if (!item.IsAllDay)
            {
                item.Start = InZone(item.Start, mailboxZone);
                item.End = InZone(item.End, mailboxZone);
            }
            var start = item.IsAllDay ? item.Start.DateTime : TimeZoneInfo.ConvertTime(item.Start.DateTime, mailboxZone, TimeZoneInfo.Local);
            var end = item.IsAllDay ? item.End.DateTime : TimeZoneInfo.ConvertTime(item.End.DateTime, mailboxZone, TimeZoneInfo.Local);
            if (start < to && end > from)
                yield return item;
        }
        await Task.CompletedTask;
    }

    private static DateTimeTimeZone InZone(DateTimeTimeZone time, TimeZoneInfo zone) => new()
    {
        DateTime = TimeZoneInfo.ConvertTime(time.DateTime, TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? zone.Id), zone),
        TimeZone = zone.Id,
    };

    private static Mailbox Read(string accessToken)
    {
        var path = Environment.GetEnvironmentVariable("OFFICE365_CALENDAR_DATA")
            ?? throw new InvalidOperationException("The setting OFFICE365_CALENDAR_DATA names no mailbox file.");
        var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(path));
        if (mailbox.AccessToken != accessToken)
            throw new UnauthorizedAccessException("The access token was refused.");
        return mailbox;
    }

    private class Mailbox
    {
        public string AccessToken { get; set; }
        public string TimeZone { get; set; }
        public MailboxCalendar[] Calendars { get; set; } = [];
    }

    private class MailboxCalendar : Models.Office365Calendar
    {
        public CalendarItem[] Items { get; set; } = [];
    }
}

public static class CalendarItemService
{
    /// <summary>The item's times, given in the mailbox's time zone, as local times clipped to from..to; null when it doesn't overlap them.</summary>
    public static Office365CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(item.End.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
        if (start >= to || end <= from)
            return null;
        return new Office365CalendarItemStartEnd { StartTime = start > from ? start : from, EndTime = end < to ? end : to };
    }
}

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour of a calendar that has none, as ARGB.</summary>
    public static int Get() => unchecked((int)0xFF8072DB);
}
