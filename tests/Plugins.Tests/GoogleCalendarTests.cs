using ClientPlugins.Timelines.GoogleCalendar;
using System.Net;
using Google;

namespace Plugins.Tests;

public class GoogleCalendarTests : HostFixture
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;

    public GoogleCalendarTests()
    {
        // Times with the local offset, as the service sends them; an all-day event's end date is the day after.
        static string T(string local) => $$"""{"dateTime": "{{new DateTimeOffset(DateTime.Parse(local)):yyyy-MM-ddTHH:mm:sszzz}}"}""";
        // Work takes colour 2 and Home colour 7 from the colours table. Deploy crosses midnight.
        // Holiday covers two days and Birthday one, since all-day end dates are exclusive.
        var data = Path.Combine(DataDir, "google.json");
        File.WriteAllText(data, $$"""
            {"google": {"token": "t1",
              "calendarList": [{"id": "me", "summary": "Work", "colorId": "2"}, {"id": "home", "summary": "Home", "colorId": "7"}],
              "colors": {"calendar": {"2": {"background": "#d06b64"}, "7": {"background": "#42d692"} } },
              "events": {
                "me": [{"id": "e1", "summary": "Standup", "location": "Room 4", "description": "Daily sync",
                        "start": {{T("2026-03-02 09:00")}}, "end": {{T("2026-03-02 09:15")}}},
                       {"id": "e2", "summary": "Deploy", "start": {{T("2026-03-01 22:00")}}, "end": {{T("2026-03-02 02:00")}}}],
                "home": [{"id": "h1", "summary": "Holiday", "start": {"date": "2026-03-02"}, "end": {"date": "2026-03-04"} },
                         {"id": "h2", "summary": "Birthday", "start": {"date": "2026-03-03"}, "end": {"date": "2026-03-04"} }]} } }
            """);
        var store = Directory.CreateDirectory(Path.Combine(DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar")).FullName;
        // The token file's name ends in the timeline key, and its issue time lies far ahead so it
        // is not seen as expired.
        File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-k1"),
            """{"access_token": "t1", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "2100-01-01T00:00:00Z"}""");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", StartServers(data) + "/calendar/v3/");
    }

    private GoogleCalendarTimeline Timeline(params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)Loader.TimelineTypes.Create(Type, "");
        timeline.TimelineKey = "k1";
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    private static string Line(Finkit.ManicTime.Plugins.Activities.Activity a)
        => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} {a.Group.DisplayName} {a.Group.Color:X6}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void Load_registers_the_timeline_its_views_and_its_wizard()
    {
        var lines = Loader.Describe().ToArray();
        foreach (var line in new[] { "timeline type", "timeline factory", "source type" })
            Assert.Contains(lines, l => l.StartsWith($"{line} {Type}"));
        Assert.Contains($"entity factory {Type}: SingleGroupActivity", lines);
        Assert.Contains($"day-view loader {Type}: ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarDayViewLoader", lines);
        Assert.Contains($"activity fetcher {Type}: ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarActivityFetcher", lines);
        Assert.Contains($"add-timeline wizard {Type}", lines);
    }

    [Fact]
    public void Day_view_shows_both_calendars_clipped_to_the_day_and_all_day_events_inactive()
    {
        // Deploy is clipped to midnight and the two-day Holiday to the asked day, while Birthday,
        // on the next day, is left out. Each group takes its calendar's colour.
        var (result, error) = Loader.LoadDay(Timeline("me", "home"), new DateOnly(2026, 3, 2));

        Assert.Null(error);
        Assert.Equal(["02 09:00-02 09:15 Standup (Room 4) Work D06B64", "02 00:00-02 02:00 Deploy Work D06B64",
            "02 00:00-03 00:00 Holiday Home 42D692 inactive"], result.Activities.Select(Line));
        // The details join the displayed name and the event's description with a line break.
        Assert.Equal("Standup (Room 4)" + Environment.NewLine + "Daily sync", result.Activities[0].DetailsDescription);
    }

    [Fact]
    public void All_day_events_that_the_shifted_day_only_touches_are_left_out()
    {
        // With the day starting at 04:00, Holiday runs from 04:00 to 04:00. Birthday overlaps the
        // shifted day's last four hours yet is not shown.
        File.WriteAllText(Path.Combine(DataDir, "settings.json"), """{"day_start_shift": "04:00:00"}""");

        var (result, _) = Loader.LoadDay(Timeline("home"), new DateOnly(2026, 3, 2));

        Assert.Equal(["02 04:00-03 04:00 Holiday Home 42D692 inactive"], result.Activities.Select(Line));
    }

    [Fact]
    public void Activities_come_day_by_day_latest_first()
    {
        var activities = Loader.FetchActivities(Timeline("me", "home"), new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 3));

        // Days come latest first. Events spanning more than one day, Holiday and Deploy, give one
        // activity per day.
        Assert.Equal(["03 Holiday", "03 Birthday", "02 Holiday", "02 Standup (Room 4)", "02 Deploy", "01 Deploy"],
            activities.Select(a => $"{a.StartTime:dd} {a.DisplayName}"));
    }

    [Fact]
    public void An_unknown_calendar_hands_the_timeline_s_error_to_the_callback()
    {
        // A calendar the server does not know makes the whole load fail: there is no result, and
        // the service's 404 is the inner exception.
        var (result, error) = Loader.LoadDay(Timeline("me", "nobody"), new DateOnly(2026, 3, 2));

        Assert.Null(result);
        Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<GoogleApiException>(error.InnerException).HttpStatusCode);
    }
}
