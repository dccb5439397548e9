using System.Globalization;
using System.Text.Json;

namespace Servers;

public static class StandInServers
{
    /// <summary>The stand-in web services over one data file; each service reads its own part of it.</summary>
    public static WebApplication Build(string dataFile, string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = JsonDocument.Parse(File.ReadAllText(dataFile)).RootElement.Clone();
        if (data.TryGetProperty("graph", out var graph)) app.MapGraph(graph);
        if (data.TryGetProperty("ews", out var ews)) app.MapEws(ews);
        if (data.TryGetProperty("google", out var google)) app.MapGoogleCalendar(google);
        return app;
    }

    /// <summary>A request's ISO 8601 time (Graph's query, EWS's xs:dateTime): UTC where it carries no offset.</summary>
    internal static DateTime Utc(string time)
        => DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
}
