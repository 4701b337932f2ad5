/*
 * Wraps an Office 365 calendar data API so that each public call first makes sure the shared
 * credentials are fresh. CheckAuthAsync refreshes or re-authenticates when the token expires
 * within ten minutes. If a timeline was passed, it copies the new token data onto that timeline
 * and saves it through the messaging client. Calendars, the time zone setting and calendar items
 * are then fetched with the shared access token. Selected calendars are streamed one at a time,
 * each with its items.
 */
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class Office365CalendarService
  {
    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
      _globCredentials = globCredentials;
      _authentication = authentication;
      _timelinesMessageClient = timelinesMessageClient;
      _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Builds the calendar picker list with nothing checked. A calendar with no color string gets
    /// the default calendar color; any other color is converted to ARGB first.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
      var calendars = await GetCalendars().ConfigureAwait(false);
      return calendars.Select(a => new Office365CalendarViewModelItem
      {
        Id = a.Id,
        Name = a.Name,
        IsChecked = false,
        CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(a.Color))
      }).ToArray();
    }

    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
    {
      await CheckAuthAsync(timeline).ConfigureAwait(false);
      var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

      IReadOnlyList<Office365Calendar> calendarsToProcess;
      var selectedCalendars = timeline?.SelectedCalendars;
      // When the timeline names calendars, only calendars whose Id is in that list are kept, and
      // ids that match nothing are ignored. With no timeline or an empty selection, only calendars
      // flagged as default are processed.
      if (!selectedCalendars.IsNullOrEmpty())
      {
        var chosenCalendars = selectedCalendars!;
        calendarsToProcess = calendars.Where(a => chosenCalendars.Contains(a.Id)).ToList();
      }
      else
      {
        calendarsToProcess = calendars.Where(a => a.IsDefault).ToList();
      }

      foreach (var calendar in calendarsToProcess)
      {
        // Items for each calendar are requested only as the caller iterates, so a consumer that
        // stops early skips the remaining calendars.
        var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to).ToArrayAsync();
        yield return new CalendarWithItems(calendar, items);
      }
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
      await CheckAuthAsync(timeline).ConfigureAwait(false);
      return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
      await CheckAuthAsync(timeline).ConfigureAwait(false);
      return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task CheckAuthAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
    {
      // Triggers when the token expires within ten minutes, for example ValidUntilUtc at 12:05
      // with the clock at 11:58. A stored token cache allows a silent refresh; otherwise full
      // authentication runs.
      if (_globCredentials.ValidUntilUtc < DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(10)))
      {
        if (_globCredentials.SerializedTokenCache != null)
        {
          await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
        }
        else
        {
          await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }

        if (timeline != null)
        {
          SaveTimeline(timeline);
        }
      }
    }

    private void SaveTimeline(ExchangeCalendarTimeline et)
    {
      et.AccessToken = _globCredentials.AccessToken;
      et.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
      // Each element of the token cache is cast to int to fit the timeline's field.
      et.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(a => (int)a).ToArray();
      et.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

      // Blocks on the save, then copies the saved timeline's Timestamp back onto the caller's
      // object.
      var timeline = _timelinesMessageClient.SaveTimeline(et, CancellationToken.None).Result;
      et.Timestamp = timeline.Timestamp;
    }

    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _globCredentials;

    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;
  }
}
