using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>The Calendar v3 requests of the timeline: the account's calendars, each calendar's events, the colours.</summary>
public static class GoogleApiService
{
    /// <summary>The events of each calendar between from and to (local times), recurring events as their single
    /// occurrences; each calendar is a group coloured by its colour id.</summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var calendars = await GetCalendarListAsync(service).ConfigureAwait(false);
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var request = service.Events.List(calendarId);
            request.TimeMin = from;
            request.TimeMax = to;
            request.SingleEvents = true;
            var events = new List<CalendarEvent>();
            Events page;
            do
            {
                page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange(page.Items.Select(ToCalendarEvent));
                request.PageToken = page.NextPageToken;
            } while (page.NextPageToken != null);

            var colorId = calendars.Items.FirstOrDefault(c => c.Id == calendarId)?.ColorId ?? "";
            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = page.Summary,
                Color = colors.TryGetValue(colorId, out var color) ? color.Background.ToRgb() : 0,
                CalendarEvents = events.ToArray()
            });
        }
        return groups.ToArray();
    }

    public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        var request = service.CalendarList.List();
        var calendars = await request.ExecuteAsync().ConfigureAwait(false);
        for (var page = calendars; page.NextPageToken != null;)
        {
            request.PageToken = page.NextPageToken;
            page = await request.ExecuteAsync().ConfigureAwait(false);
            foreach (var item in page.Items)
                calendars.Items.Add(item);
        }
        return calendars;
    }

    /// <summary>The calendars' colour definitions by colour id.</summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        => (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    private static CalendarEvent ToCalendarEvent(Event item) => new CalendarEvent
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start.DateTime == null,
        StartTime = ToLocalTime(item.Start),
        EndTime = ToLocalTime(item.End)
    };

    // A timed event's dateTime is read as local time; an all-day event has a date alone (its end date is the day after).
    private static DateTime ToLocalTime(EventDateTime time)
        => time.DateTime ?? DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
