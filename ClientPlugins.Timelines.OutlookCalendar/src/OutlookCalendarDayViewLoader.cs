/*
 * Loads Outlook calendar events into the day view, one timeline at a time. For each requested
 * timeline it reads the day start shift from the global settings, asks OutlookCalendarImporter for
 * events between fromLocalTime and toLocalTime, and hands the result to onLoadComplete in a
 * one-entry dictionary. If one timeline fails, that timeline is reported as null along with its
 * exception, and the loop moves on to the next one. The timestamp values in the input dictionary
 * are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Day view loader that imports Outlook calendar events for the given day range.
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        /// <summary>
        /// Creates the Group and Activity entities the importer fills in, each bound to the
        /// timeline being loaded.
        /// </summary>
        private readonly ITimelineEntityFactory timelineEntityFactory;
        /// <summary>
        /// Read on every load, so a changed day start shift applies on the next load.
        /// </summary>
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Called by ManicTime’s DayView to load activities for the specified timelines.
        /// Uses OutlookCalendarImporter.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The whole load runs inside this delegate, so results reach the caller only through
            // onLoadComplete and never as a return value.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // onLoadComplete is called once per timeline rather than once with every
                    // timeline combined.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of any other type throws here, and the inner catch
                            // reports it with a null result.
                            var outlookTimeline = (OutlookCalendarTimeline)timeline;

                            // Return them to ManicTime's DayView
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    t => t,
                                    t =>
                                    {
                                        // Day start shift from ManicTime
                                        var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

                                        // Import events
                                        var importedActivities = OutlookCalendarImporter.GetEvents(
                                            outlookTimeline.OutlookCalendars,
                                            outlookTimeline.UseCategories,
                                            () => timelineEntityFactory.Create<Group>(outlookTimeline),
                                            () => timelineEntityFactory.Create<Activity>(outlookTimeline),
                                            fromLocalTime,
                                            toLocalTime,
                                            dayStartShift);

                                        // Events are returned in the order the importer produced
                                        // them, with no folders and null for the third argument.
                                        return new DayViewLoadResult(importedActivities,
                                            new Folder[] { },
                                            null);
                                    }),
                                null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // Only this timeline is reported as failed, so the other timelines
                            // still load.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    t => t,
                                    t => (DayViewLoadResult)null),
                                ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // This reports null for every key in timelinesWithTimestamps, including
                    // timelines already sent to onLoadComplete.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(
                            t => t,
                            t => (DayViewLoadResult)null),
                        ex);
                }
            });
        }
    }
}
