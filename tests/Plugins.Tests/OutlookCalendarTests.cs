/*
 * Checks the Outlook calendar plugin on a machine without Outlook. The loader reads a timeline
 * file into its properties, and the day view, fetch, import and wizard each meet the missing
 * program in their own way. The group and colour helpers are tested directly.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;

namespace Plugins.Tests;

public class OutlookCalendarTests : HostFixture
{
    /// <summary>
    /// The COM error code that the log is expected to hold when Outlook is absent.
    /// </summary>
    private const string NoOutlook = "0x800401E3";
    private static readonly DateOnly Day = new(2026, 3, 10);

    private OutlookCalendarTimeline Timeline()
    {
        var file = Path.Combine(DataDir, "outlook.json");
        // One calendar with its own id and colour, with categories turned on.
        File.WriteAllText(file, """
            {"type": "OutlookSource", "displayName": "Mine", "sourceTypeName": "OutlookSource",
             "properties": {"UseCategories": true, "OutlookCalendars": [{"Name": "Calendar", "OutlookCalendarId": "AB12", "Color": 255}]}}
            """);
        return (OutlookCalendarTimeline)Loader.ReadTimeline(file);
    }

    [Fact]
    public void Load_registers_what_Run_joins()
    {
        var lines = Loader.Describe().ToArray();
        foreach (var line in new[] { "entry point ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin", "timeline factory OutlookSource",
            "day-view loader OutlookSource: ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarDayViewLoader",
            "activity fetcher OutlookSource: ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarActivityFetcher",
            "global plugin AddOutlookCalendarSourceTimelineWizardPage", "source type OutlookSource: AddOutlookCalendarTimeline", "global plugin TimelineImportFactory", "global plugin OverlappingEventsProcessor",
            "timeline views ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarTimeline" })
            Assert.Contains(line, lines);
    }

    [Fact]
    public void Day_view_logs_the_missing_Outlook_and_hands_it_to_its_callback()
    {
        var timeline = Timeline();
        Assert.True(timeline.UseCategories);
        Assert.Equal("AB12", Assert.Single(timeline.OutlookCalendars).OutlookCalendarId);

        // The day view returns no result; the error goes to the callback, and its message is also
        // written to the log.
        var (result, error) = Loader.LoadDay(timeline, Day);

        Assert.Null(result);
        Assert.Contains(NoOutlook, Log.ToString());
        Assert.Contains(error.Message, Log.ToString());
    }

    [Fact]
    public void Activities_run_into_the_missing_Outlook()
    {
        // Fetching throws an ArgumentNullException instead, after logging the COM error.
        Assert.Throws<ArgumentNullException>(() => Loader.FetchActivities(Timeline(), Day, Day));
        Assert.Contains(NoOutlook, Log.ToString());
    }

    [Fact]
    public void Import_wraps_the_missing_Outlook()
    {
        // Import wraps the same exception in an ErrorInfoException that names the timeline's
        // display name.
        var error = Assert.Throws<ErrorInfoException>(() => Loader.Import(Timeline(), Day, Day));

        Assert.Equal("Failed to sync Outlook timeline \"Mine\"", error.Message);
        Assert.IsType<ArgumentNullException>(error.InnerException);
    }

    [Fact]
    public void Add_source_wizard_shows_that_Outlook_is_missing_and_closes()
    {
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)Loader.ViewModels.CreateViewModel(typeof(OutlookCalendarTimeline), "add-source-wizard", null);
        MessageButtons? closed = null;
        wizard.CloseRequested += button => closed = button;

        // Loading the view closes the wizard with Cancel and logs the message shown to the user.
        // No edit view model exists for this timeline type.
        wizard.OnViewLoaded(false);

        Assert.Equal(MessageButtons.Cancel, closed);
        Assert.Contains("Shown to the user: Outlook is not installed on this computer.", Log.ToString());
        Assert.Throws<InvalidOperationException>(() => Loader.ViewModels.CreateViewModel(typeof(OutlookCalendarTimeline), "edit", null));
    }

    [Theory]
    [InlineData("Work; Private", "Work")]
    [InlineData("Private; Work", "Calendar")]
    [InlineData("", "Calendar")]
    public void Groups_take_the_first_category_else_the_default(string categories, string group)
    {
        // GetGroup throws before a default group is set, and setting the default twice keeps only
        // the second. Only the first category is matched against the groups: "Work; Private" gives
        // Work, while "Private; Work" and an empty string give the default, Calendar.
        var groups = new OutlookGroups { new Group { DisplayName = "Work" } };
        Assert.Throws<Exception>(() => groups.GetGroup(categories));
        groups.SetDefaultGroup(new Group { DisplayName = "Old" });
        groups.SetDefaultGroup(new Group { DisplayName = "Calendar" });

        Assert.Equal(group, groups.GetGroup(categories).DisplayName);
        Assert.Equal(["Work", "Calendar"], groups.Select(g => g.DisplayName));
    }

    [Theory]
    [InlineData(0, 0xE33900)]
    [InlineData(26, null)]
    public void Outlook_colour_numbers_map_to_colours_and_unknown_ones_are_refused(int outlookColor, int? color)
    {
        // Colour 0 maps to 0xE33900, while 26 is out of range and throws.
        if (color is null)
            Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(outlookColor));
        else
            Assert.Equal(color, OutlookGroups.MapOutlookColorToColor(outlookColor));
    }
}
