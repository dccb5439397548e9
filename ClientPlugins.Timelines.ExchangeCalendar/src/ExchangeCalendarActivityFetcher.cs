/*
 * Supplies activities for a calendar timeline by delegating to
 * ExchangeCalendarService.GetActivities with the credentials, calendar service, password store and
 * app settings injected through the constructor. Group and Activity entities come from factory
 * callbacks bound to the requested timeline, and the activities are returned ordered by end time.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE passwordStore;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        /// <summary>
        /// This is an iterator, so nothing is fetched until the caller starts enumerating. Because
        /// OrderBy must see every activity before it can sort, the whole range is pulled from
        /// GetActivities before the first activity is yielded.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Factories are passed instead of ready-made entities, so each invocation inside
            // GetActivities produces a fresh Group or Activity created for this timeline.
            foreach (Activity activity in ExchangeCalendarService.GetActivities(
                credentials,
                timeline,
                startDate,
                endDate,
                null,
                default, office365CalendarService, passwordStore, globalAppSettings, () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline)).OrderBy(a=>a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
