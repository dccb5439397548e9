using System.Text.Json;

namespace Servers;

public static class StandInServers
{
    /// <summary>The stand-in web services over one data file; each service reads its own part of it.</summary>
    public static WebApplication Build(string dataFile, string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = JsonDocument.Parse(File.ReadAllText(dataFile)).RootElement.Clone();
        app.MapGraph(data);
        app.MapEws(data);
        if (data.TryGetProperty("google", out var google)) app.MapGoogleCalendar(google);
        return app;
    }
}
