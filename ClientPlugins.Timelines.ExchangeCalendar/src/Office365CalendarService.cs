/*
 * Reads Office 365 calendars, their items and the calendar time zone setting through a data access
 * API, first making sure a shared credentials object holds a token valid for at least ten more
 * minutes. Each public method runs AuthenticateTimeline before any remote call, directly or
 * through GetCalendars. When a token is renewed and a timeline was passed, the new token data is
 * copied onto that timeline and saved through the timelines messaging client. All calls then read
 * the access token from the shared credentials object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    public Office365CalendarService(
        Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Yields one CalendarWithItems per chosen calendar, so later calendars are fetched only as the
    /// caller keeps enumerating. A null timeline or one with no selected calendars falls back to
    /// calendars flagged as default.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateTimeline(timeline).ConfigureAwait(false);
        var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        var selectedCalendars = timeline?.SelectedCalendars;

        // Selected IDs missing from the fetched list are dropped silently: selecting a and b when
        // the account has a and c yields only a.
        var selectedCalendarDataItems =
            selectedCalendars?.Any() ?? false
                ? calendars.Where(c => selectedCalendars.Contains(c.Id)).ToList()
                : calendars.Where(c => c.IsDefault).ToList();
        foreach (var calendar in selectedCalendarDataItems)
        {
            // Each calendar's items are buffered into an array before it is yielded.
            var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to)
                .ToArrayAsync();
            yield return new CalendarWithItems(calendar, items);
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateTimeline(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Passes no timeline, so the token may be renewed but nothing is saved; every item starts
    /// unchecked, and an empty or null color uses the default color.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);

        var items = calendars
            .Select(a => new Office365CalendarViewModelItem
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(
                    a.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get()
                        : ColorHelper.ToArgb(a.Color))
            })
            .ToArray();
        return items;
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateTimeline(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    private readonly DataAccessApi _dataAccessApi;
    private readonly Office365Credentials _globCredentials;
    private readonly Office365Authentication _authentication;
    private readonly TimelinesMessageClient _timelinesMessageClient;

    private async Task AuthenticateTimeline(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // At 12:00, a token valid until 12:05 is renewed, while one valid until 12:15 is reused
        // unchanged.
        var shouldAuthenticateOutsideCriticalSection =
            _globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(10);

        if (shouldAuthenticateOutsideCriticalSection)
        {
            // Without a cached token there is nothing to refresh from, so full authentication runs
            // instead.
            if (_globCredentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            // The timeline is updated and saved only when the token was renewed.
            if (timeline != null)
            {
                await FillTimelineAuthProps(timeline).ConfigureAwait(false);
            }
        }
    }

    private async Task FillTimelineAuthProps(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        // Widens each cached token byte to an int; the null-forgiving operator assumes
        // authentication has filled the cache.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(a => (int)a).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        var savedTimeline = await _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).ConfigureAwait(false);
        // Keeps the in-memory timeline's timestamp in step with the saved copy for later saves.
        timeline.Timestamp = savedTimeline.Timestamp;
    }
}
