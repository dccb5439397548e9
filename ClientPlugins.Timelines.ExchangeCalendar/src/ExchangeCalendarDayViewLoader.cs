/*
 * Loads calendar activities for a day view inside a queued work item, one timeline at a time,
 * through ExchangeCalendarService.GetActivities, and reports them through a completion callback.
 * Results are collected in a dictionary keyed by the requested timelines. Each entry starts as
 * null and is filled as that timeline loads, and the callback receives both the dictionary and any
 * exception raised along the way.
 */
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
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE passwordStore;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalendarService,
        IPE passwordStore,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.globalAppSettings = globalAppSettings;
        this.office365CalendarService = office365CalendarService;
        this.passwordStore = passwordStore;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            // Every requested timeline gets a key up front with a null result, so the callback
            // always receives one entry per timeline even when loading stops early.
            Dictionary<Timeline, DayViewLoadResult> dayViewLoadResults = timelinesWithTimestamps.Keys
                .ToDictionary(a => a, a => (DayViewLoadResult)null);
            Exception error = null;
            try
            {
                foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                {
                    var activities = ExchangeCalendarService.GetActivities(
                        credentials,
                        timeline, fromLocalTime, toLocalTime, null, default, office365CalendarService, passwordStore, globalAppSettings,
                        () => timelineEntityFactory.Create<Group>(timeline),
                        () => timelineEntityFactory.Create<Activity>(timeline));
                    // ToArray enumerates the activities here, inside the try, so a failure while
                    // producing them is caught below rather than surfacing later when the caller
                    // reads the result. The day view is given no folders.
                    dayViewLoadResults[timeline] =
                        new DayViewLoadResult(activities.ToArray(), new Folder[0], null);
                }
            }

            catch (Exception e)
            {
                error = e;
            }

            // This runs on success and failure alike, from within the queued work item, so the
            // callback executes on whatever thread runs that item rather than on the caller of
            // BeginLoad.
            onLoadComplete(dayViewLoadResults, error);
        });
    }
}
