using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials cxt;
    private readonly Office365CalendarService svc;
    private readonly Finkit.ManicTime.Common.Servers.Repositories.IPE repo;
    private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings cfg;

    public ExchangeCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        cxt = credentials;
        cfg = globalAppSettings;
        svc = office365CalenderService;
        repo = iIpe;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            Dictionary<Timeline, DayViewLoadResult> dayViewLoadResults = timelinesWithTimestamps.Keys
                .ToDictionary(a => a, a => (DayViewLoadResult)null);
            Exception error = null;
            try
            {
                foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                {
                    var activities = ExchangeCalendarService.GetActivities(
                        cxt,
                        timeline, fromLocalTime, toLocalTime, null, default, svc, repo, cfg,
                        () => timelineEntityFactory.Create<Group>(timeline),
                        () => timelineEntityFactory.Create<Activity>(timeline));
                    dayViewLoadResults[timeline] =
                        new DayViewLoadResult(activities.ToArray(), new Folder[0], null);
                }
            }

            catch (Exception e)
            {
                error = e;
            }

            onLoadComplete(dayViewLoadResults, error);
        });
    }
}
