// Stand-in for Microsoft Graph's calendar endpoints: the signed-in user's calendars, a calendar's
// calendar view between two times (paged with @odata.nextLink), and the mailbox's time zone, from
// the "graph" part of the data file, answered only to the bearer token that it names (401 otherwise).
//   "graph": {"token", "timeZone", "pageSize" (10), "calendars": [{"id", "name", "hexColor",
//             "isDefaultCalendar", "events": [Graph events: "start"/"end" as {"dateTime", "timeZone"}]}]}
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

public static class Graph
{
    public static void MapGraph(this WebApplication app, JsonElement graph)
    {
        var calendars = graph.GetProperty("calendars").EnumerateArray().ToArray();
        var pageSize = graph.TryGetProperty("pageSize", out var size) ? size.GetInt32() : 10;

        var me = app.MapGroup("/me").AddEndpointFilter((context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {graph.GetProperty("token").GetString()}"
                ? next(context)
                : ValueTask.FromResult<object>(Results.Unauthorized()));

        me.MapGet("/calendars", () => Results.Json(new
        {
            value = calendars.Select(c =>
            {
                var calendar = JsonSerializer.SerializeToNode(c)!.AsObject();
                calendar.Remove("events");
                return calendar;
            }),
        }));

        me.MapGet("/calendars/{id}/calendarView", (string id, HttpRequest request) =>
        {
            var calendar = calendars.FirstOrDefault(c => c.GetProperty("id").GetString() == id);
            if (calendar.ValueKind == JsonValueKind.Undefined)
                return Results.NotFound();
            var (from, to) = (StandInServers.Utc(request.Query["startDateTime"]), StandInServers.Utc(request.Query["endDateTime"]));
            var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
            var events = calendar.GetProperty("events").EnumerateArray()
                .Where(e => Utc(e.GetProperty("end")) > from && Utc(e.GetProperty("start")) < to)
                .OrderBy(e => Utc(e.GetProperty("start")))
                .ToArray();
            var page = new JsonObject { ["value"] = JsonSerializer.SerializeToNode(events.Skip(skip).Take(pageSize)) };
            if (skip + pageSize < events.Length)
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}" + QueryString.Create(request.Query
                    .Where(q => q.Key != "$skip")
                    .Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))
                    .Append(KeyValuePair.Create("$skip", (skip + pageSize).ToString())));
            return Results.Json(page);
        });

        me.MapGet("/mailboxSettings", () => Results.Json(new { timeZone = graph.GetProperty("timeZone").GetString() }));
    }

    /// <summary>A Graph dateTimeTimeZone as UTC.</summary>
    private static DateTime Utc(JsonElement time)
        => TimeZoneInfo.ConvertTimeToUtc(
            DateTime.Parse(time.GetProperty("dateTime").GetString()!, CultureInfo.InvariantCulture),
            TimeZoneInfo.FindSystemTimeZoneById(time.GetProperty("timeZone").GetString()!));
}
