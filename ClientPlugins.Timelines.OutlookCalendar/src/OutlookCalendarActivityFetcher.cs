using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Fetches events (activities) for our OutlookCalendarTimeline.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Called by ManicTime to get the actual events on a given timeline for [startDate, endDate],
        /// day by day, starting with the last day.
        /// </summary>
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Day start shift from ManicTime
            DayStartShift dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

            for (var date = endDate; date >= startDate; date--)
            {
                var outlookTimeline = (OutlookCalendarTimeline)timeline;

                // Convert date numbers to actual local-times
                var fromTime = Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift);
                var toTime   = Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift);

                // Import actual events
                var importedActivities = OutlookCalendarImporter.GetEvents(
                    outlookTimeline.OutlookCalendars,
                    outlookTimeline.UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookTimeline),
                    fromTime,
                    toTime,
                    dayStartShift);

                // Sort by end time descending.
                foreach (var activity in importedActivities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
