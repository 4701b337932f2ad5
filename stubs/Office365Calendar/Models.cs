// Stand-in for the Office 365 calendar data-access library: its models, with the members the plug-in uses.
namespace ManicTime.Office365Calendar.Models;

public class Office365Calendar
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Color { get; set; }
    public bool IsDefault { get; set; }
}

public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
}

public class Office365TimeZone
{
    public string TimeZone { get; set; }
}

public class CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
{
    public Office365Calendar Calendar { get; } = calendar;
    public CalendarItem[] Items { get; } = items;
}

public class Office365CalendarItemStartEnd
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
