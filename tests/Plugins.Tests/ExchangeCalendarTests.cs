using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.ExchangeCalendar;

namespace Plugins.Tests;

public class ExchangeCalendarTests : HostFixture
{
    /// <summary>
    /// Timeline properties holding a token whose validity ends far ahead.
    /// </summary>
    private const string Token = """ "access_token": "graph-token", "valid_until_utc": "2999-01-01T00:00:00Z", "serialized_token_cache": [1] """;
    private readonly string? _tz = Environment.GetEnvironmentVariable("TZ");
    private string? _server;

    public ExchangeCalendarTests()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        // Clearing the cache makes TimeZoneInfo.Local pick up the new TZ value.
        TimeZoneInfo.ClearCachedData();
    }

    private Timeline Timeline(string properties, string scheme = "http")
    {
        if (_server == null)
        {
            // Started once per test; a later call with another scheme reuses the first server.
            _server = StartServers(Path.Combine(AppContext.BaseDirectory, "Data", "exchange.json"), scheme);
            Environment.SetEnvironmentVariable("GRAPH_BASE_URI", _server);
            Environment.SetEnvironmentVariable("EWS_URI", _server + "/EWS/Exchange.asmx");
        }
        var file = Path.Combine(DataDir, "timeline.json");
        File.WriteAllText(file, $$"""{"type": "{{Type}}", "properties": {""" + properties + "}}");
        return Loader.ReadTimeline(file);
    }

    /// <summary>
    /// One line per activity; " inactive" marks the all-day items, as the expected lines show.
    /// </summary>
    private static string[] Lines(IEnumerable<Activity> activities) => activities.Select(a =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} #{a.Group.Color:X6}]{(a.IsActive ? "" : " inactive")}").ToArray();

    private const string Type = ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    [Fact]
    public void Load_registers_the_exchange_timeline()
    {
        var lines = Loader.Describe().ToArray();
        foreach (var line in new[] { "configurator ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPluginServiceConfigurator",
                     "plugin ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin", $"timeline factory {Type}",
                     $"entity factory {Type}: SingleGroupActivity", $"add-timeline wizard {Type}",
                     $"day-view loader {Type}: ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarDayViewLoader",
                     $"activity fetcher {Type}: ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarActivityFetcher" })
            Assert.Contains(line, lines);
        Assert.Contains(lines, l => l.StartsWith($"timeline type {Type}"));
        Assert.Contains(lines, l => l.StartsWith($"source type {Type}"));
    }

    [Fact]
    public void Wizard_view_markup_is_compiled_into_the_plugin_assembly()
    {
        var assembly = typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly;
        using var resources = new System.Resources.ResourceReader(assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")!);

        Assert.Contains("wizard/addexchangecalendarsourcetimelineview.baml", resources.Cast<System.Collections.DictionaryEntry>().Select(e => e.Key));
    }

    [Theory]
    [InlineData("""["c2", "c3"]""", "02 00:00-02 02:00 Late shift [Work #FF8800]", "02 09:00-02 09:30 Standup (Room 1) (Blue) [Work #FF8800]",
        "02 00:00-03 00:00 Holiday [Holidays #00AA00] inactive")]
    [InlineData("[]", "02 12:00-02 13:00 Default only [Exchange #4286F4]")]
    public void Day_view_shows_the_selected_calendars_or_the_default_one(string selected, params string[] expected)
    {
        // With no calendars selected, only the default calendar is read and is shown under the
        // Exchange group. The late shift that starts the evening before is clipped to start at
        // midnight.
        var (result, error) = Loader.LoadDay(Timeline($"""{Token}, "selected_calendars": {selected}"""), new DateOnly(2026, 3, 2));

        Assert.Null(error);
        Assert.Equal(expected, Lines(result.Activities));
    }

    [Fact]
    public void Activities_go_day_by_day_in_end_time_order()
    {
        // Over three days, each day's activities come in end-time order. The late shift that
        // crosses midnight appears once for each day it touches: 22:00-00:00 and 00:00-02:00.
        var activities = Loader.FetchActivities(Timeline($"""{Token}, "selected_calendars": ["c2", "c3"]"""), new(2026, 3, 1), new(2026, 3, 3));

        Assert.Equal(["01 22:00-02 00:00 Late shift [Work #FF8800]", "02 00:00-02 02:00 Late shift [Work #FF8800]",
            "02 09:00-02 09:30 Standup (Room 1) (Blue) [Work #FF8800]", "02 00:00-03 00:00 Holiday [Holidays #00AA00] inactive",
            "03 09:00-03 10:00 Next day [Work #FF8800]"], Lines(activities));
    }

    [Theory]
    [InlineData("2026-03-01T22:00:00", "2026-03-02T02:00:00", "UTC", "00:00-02:00")]
    [InlineData("2026-03-02T08:00:00", "2026-03-02T09:00:00", "", "16:00-17:00")]
    [InlineData("2026-03-01T20:00:00", "2026-03-02T00:00:00", "UTC", null)]
    [InlineData("2026-03-02T20:00:00", "2026-03-03T01:00:00", "", null)]
    public void GetTimes_gives_local_times_clipped_to_the_range(string start, string end, string timeZone, string? expected)
    {
        var item = new Office365CalendarItem
        {
            Start = new() { DateTime = DateTime.Parse(start), TimeZone = timeZone },
            End = new() { DateTime = DateTime.Parse(end), TimeZone = timeZone },
        };

        // The range runs from the 2nd to the 3rd. An empty TimeZone means the times are in the
        // zone passed, eight hours behind UTC here, and the result is in local time, which TZ
        // makes UTC: 08:00-09:00 becomes 16:00-17:00. An item ending exactly at the range start
        // gives null. So does one that, once converted, starts after the range end: 20:00 on the
        // 2nd becomes 04:00 on the 3rd.
        var times = CalendarItemService.GetTimes(item, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"), new(2026, 3, 2), new(2026, 3, 3));

        Assert.Equal(expected, times == null ? null : $"{times.StartTime:HH:mm}-{times.EndTime:HH:mm}");
    }

    [Theory]
    [InlineData("\"color\": 1", "Unhandled timeline type properties")]
    [InlineData("""  "access_token": "stolen", "valid_until_utc": "2999-01-01T00:00:00Z", "serialized_token_cache": [1] """, "401")]
    public void Loader_hands_errors_to_its_callback(string properties, string message)
    {
        var (_, error) = Loader.LoadDay(Timeline(properties), new DateOnly(2026, 3, 2));

        Assert.Contains(message, error.ToString());
    }

    [Fact]
    public void Credentials_load_from_a_timeline_that_was_never_signed_in()
        => new Office365Credentials().SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)Timeline(""));

    /// <summary>
    /// EWS timelines ask for https, which only takes effect if this is the test's first timeline.
    /// </summary>
    private Timeline EwsTimeline(string password) => Timeline($"""  "username": "me@example.com", "encrypted_password": "{password}" """, "https");

    [Fact]
    public void Ews_day_view_and_activities_show_the_exchange_items()
    {
        var timeline = EwsTimeline("c2VjcmV0");

        var (result, error) = Loader.LoadDay(timeline, new DateOnly(2026, 3, 2));

        Assert.Null(error);
        // The day view's order here is not end-time order. The three-day fetch does sort each day
        // by end time and splits Night at midnight.
        Assert.Equal(["02 00:00-02 01:00 Night [Exchange #4286F4]", "02 00:00-03 00:00 Off [Exchange #4286F4] inactive",
            "02 09:00-02 10:00 Review (Room 2) (Red, Blue) [Exchange #4286F4]"], Lines(result.Activities));
        Assert.Equal(["01 23:00-02 00:00 Night [Exchange #4286F4]", "02 00:00-02 01:00 Night [Exchange #4286F4]",
            "02 09:00-02 10:00 Review (Room 2) (Red, Blue) [Exchange #4286F4]", "02 00:00-03 00:00 Off [Exchange #4286F4] inactive",
            "03 09:00-03 10:00 Later [Exchange #4286F4]"], Lines(Loader.FetchActivities(timeline, new(2026, 3, 1), new(2026, 3, 3))));
    }

    [Theory]
    [InlineData("d3Jvbmc=", 1, "unauthorized")]
    [InlineData("c2VjcmV0", -3, "ResponseCode ErrorCalendarEndDateIsEarlierThanStartDate, message EndDate is earlier than StartDate")]
    public void Ews_errors_reach_the_loader_callback(string password, int days, string message)
    {
        var timeline = EwsTimeline(password);
        var done = new TaskCompletionSource<Exception>();

        Loader.SourceTypes.DayViewLoaders[timeline.TypeName].BeginLoad(new() { [timeline] = 0 }, new(2026, 3, 2), new DateTime(2026, 3, 2).AddDays(days),
            (_, e) => done.SetResult(e));

        Assert.Contains(message, done.Task.Result.Message);
    }

    public override void Dispose()
    {
        // Clears the server addresses and restores TZ so later tests see the machine's own
        // settings.
        Environment.SetEnvironmentVariable("GRAPH_BASE_URI", null);
        Environment.SetEnvironmentVariable("EWS_URI", null);
        Environment.SetEnvironmentVariable("TZ", _tz);
        TimeZoneInfo.ClearCachedData();
        base.Dispose();
    }
}
