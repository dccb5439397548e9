// Stand-in for the Google Calendar API v3 that the Google Calendar timeline calls: the account's
// calendar list, each calendar's events between timeMin and timeMax, and the colour definitions.
// It serves the "google" part of the data file:
//   {"token": "<access token>", "calendarList": [<CalendarListEntry>...],
//    "events": {"<calendar id>": [<Event>...]}, "colors": {"calendar": {"<id>": {"background", "foreground"}}}}
// It answers only requests that carry the token that the data names (401 otherwise), and a
// calendar that it does not hold with 404, as the service does.
using System.Globalization;
using System.Text.Json;

namespace Servers;

public static class Google
{
    public static void MapGoogleCalendar(this WebApplication app, JsonElement data)
    {
        var api = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {data.GetProperty("token").GetString()}"
                ? await next(context)
                : Error(401, "authError", "Invalid Credentials"));

        api.MapGet("/users/me/calendarList", () => Results.Json(new { kind = "calendar#calendarList", items = data.GetProperty("calendarList") }));

        api.MapGet("/colors", () => Results.Json(data.GetProperty("colors")));

        // An event is served when it ends after timeMin and starts before timeMax; with singleEvents=true
        // recurring series come as their occurrences (events with recurringEventId), otherwise as the series.
        api.MapGet("/calendars/{calendarId}/events", (string calendarId, DateTimeOffset? timeMin, DateTimeOffset? timeMax, bool? singleEvents) =>
        {
            if (!data.GetProperty("events").TryGetProperty(calendarId, out var events))
                return Error(404, "notFound", "Not Found");
            var items = events.EnumerateArray()
                .Where(e => !e.TryGetProperty(singleEvents == true ? "recurrence" : "recurringEventId", out _))
                .Where(e => (timeMin == null || Time(e.GetProperty("end")) > timeMin) && (timeMax == null || Time(e.GetProperty("start")) < timeMax))
                .ToArray();
            var summary = data.GetProperty("calendarList").EnumerateArray()
                .Where(c => c.GetProperty("id").GetString() == calendarId)
                .Select(c => c.GetProperty("summary").GetString())
                .FirstOrDefault() ?? calendarId;
            return Results.Json(new { kind = "calendar#events", summary, items });
        });
    }

    // {"dateTime": "2026-03-02T09:00:00+01:00"} or, for an all-day event, {"date": "2026-03-02"} (local midnight).
    private static DateTimeOffset Time(JsonElement time)
        => time.TryGetProperty("dateTime", out var dateTime)
            ? DateTimeOffset.Parse(dateTime.GetString()!, CultureInfo.InvariantCulture)
            : DateTime.ParseExact(time.GetProperty("date").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static IResult Error(int code, string reason, string message)
        => Results.Json(new { error = new { errors = new[] { new { domain = "global", reason, message } }, code, message } }, statusCode: code);
}
