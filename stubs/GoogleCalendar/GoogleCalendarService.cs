// Stand-in for the Google calendar library and the server it asks. It answers from the calendars file that the
// setting GOOGLE_CALENDAR_DATA names:
// { "Calendars": [ { "Id", "Title", "Color": "#RRGGBB", "Events": [ { "Id", "Summary", "Location", "Description",
//   "IsAllDay", "StartTime", "EndTime" } ] } ] }   (an all-day event ends at the start of the day after it)
// Like the server, it gives only the asked calendars and the events that overlap the asked range, in local time.
// Signing in needs Google's consent page in a browser: that is a plain stand-in.
using System.ComponentModel;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using ManicTime.GoogleCalendar.Timelines;
using Newtonsoft.Json;

namespace ManicTime.GoogleCalendar
{
    public class GoogleCalendarService(string contentDir)
    {
        public Task<GoogleCalendarListItem[]> GetCalendarList(string key) =>
            Task.FromResult(Read().Calendars.Select(c => new GoogleCalendarListItem { Id = c.Id, Name = c.Title, Color = c.Color }).ToArray());

        /// <summary>The asked calendars, each with its events that overlap from..to.</summary>
        public Task<List<CalendarEventGroup>> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds) =>
            Task.FromResult(Read().Calendars.Where(c => calendarIds.Contains(c.Id)).Select(c => new CalendarEventGroup
            {
                Id = c.Id,
                Title = c.Title,
                Color = c.Color == null ? 0 : Convert.ToInt32(c.Color.TrimStart('#'), 16),
                CalendarEvents = c.Events
                    .Select(e => { e.StartTime = e.StartTime.ToLocalTime(); e.EndTime = e.EndTime.ToLocalTime(); return e; })
                    .Where(e => e.StartTime.DateTime < to && e.EndTime.DateTime > from)
                    .ToList(),
            }).ToList());

        /// <summary>Plain stand-in for the sign-in: the account under the key counts as signed in.</summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = new ClientSecrets { ClientId = key, ClientSecret = key } });
            return Task.FromResult(new UserCredential(flow, key, new TokenResponse()));
        }

        private static CalendarsFile Read()
        {
            var path = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_DATA")
                ?? throw new InvalidOperationException("The setting GOOGLE_CALENDAR_DATA names no calendars file.");
            return JsonConvert.DeserializeObject<CalendarsFile>(File.ReadAllText(path));
        }

        private class CalendarsFile
        {
            public FileCalendar[] Calendars { get; set; } = [];
        }

        private class FileCalendar
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Color { get; set; }
            public CalendarEvent[] Events { get; set; } = [];
        }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public List<CalendarEvent> CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>The library's translation keys.</summary>
    public static class LocKeys
    {
        public const string GoogleCalendar_PluginName = nameof(GoogleCalendar_PluginName);
        public const string GoogleCalendar_TimelineDisplayName = nameof(GoogleCalendar_TimelineDisplayName);
        public const string GoogleCalendar_DownloadGoogleCalendar = nameof(GoogleCalendar_DownloadGoogleCalendar);
        public const string ERROR_NothingSelected = nameof(ERROR_NothingSelected);
    }
}

namespace ManicTime.GoogleCalendar.Timelines
{
    /// <summary>A calendar of the account, as the wizard lists it to be chosen.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
