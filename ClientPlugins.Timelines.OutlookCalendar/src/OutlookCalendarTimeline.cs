/*
 * Defines the timeline that stores which Outlook calendars to read and whether to use categories,
 * plus the import factory that turns that configuration into events. The factory accepts only
 * timelines of the Outlook source type. For a requested range it reads the local day start shift
 * and hands the calendars, category flag, date range and entity constructors to the importer. Any
 * importer failure is rethrown as an error carrying the timeline's display name.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.ActionAssistant;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Events;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Persisted configuration of one Outlook source; the wizard writes OutlookCalendars and
    /// UseCategories, and the import factory reads them back.
    /// </summary>
    public class OutlookCalendarTimeline : Timeline<Activity, Group>, IReferencedEntity, ITimelineWithClientImport, ITimeOfDayActionContextProvider
    {
        #region Public Properties (10) 
        public bool UseCategories { get; set; }
        public IList<IActionContext> ActionContexts { get; set; }

        /// <summary>
        /// Each entry holds the Outlook folder id, name and color chosen in the wizard; nullable
        /// because the property is not initialised.
        /// </summary>
        public IList<OutlookCalendar>? OutlookCalendars { get; set; }
        /// <summary>
        /// Hides the base SourceAddress; the wizard sets it to an empty string, since the source is
        /// identified by the calendar list instead.
        /// </summary>
        public new string SourceAddress { get; set; }
        #endregion Public Properties
    }

    /// <summary>
    /// Import factory resolved by the host; OnSupports limits it to the Outlook source type name.
    /// </summary>
    public class OutlookCalendarTimelineImportFactory : TimelineImportFactory
    {
        public OutlookCalendarTimelineImportFactory(AppSettingsProvider appSettingsProvider, 
             ITimelineEntityFactory timelineEntityFactory, 
            IActivityService activityService
            ) 
        {
            _appSettingsProvider = appSettingsProvider;
            _timelineEntityFactory = timelineEntityFactory;
            _activityService = activityService;
        }

        /// <summary>
        /// Returns an empty list for any other timeline type, and otherwise the importer's events
        /// for the days between from and to.
        /// </summary>
        public async Task<IList<IEvent>> GetImportedEvents(Timeline timeline, DateTimeOffset from, DateTimeOffset to)
        {
           if(timeline is not OutlookCalendarTimeline) return new List<IEvent>();
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
            if (outlookCalendarTimeline != null) {
                // The day start shift comes from local dynamic settings, so each machine can cut
                // days at its own hour.
                var settings = await _appSettingsProvider.Fetch<DynamicSettings>(SettingsScope.Local);
                var dayStartShift = settings.GetDayStartShift();
                try {
                    // from.Date and to.Date drop the time of day and the offset, so a request
                    // starting at 15:30 starts at midnight of that day.
                    var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                        outlookCalendarTimeline.UseCategories,
                        () => _timelineEntityFactory.Create<Group>(timeline),
                        () => _timelineEntityFactory.Create<Activity>(timeline),
                        from.Date,
                        to.Date,
                        dayStartShift);
                    // ToArray runs inside the try, so failures raised while enumerating the events
                    // are wrapped as well.
                    return events.ToArray();
                }
                catch (Exception ex) {
                    // The original exception is kept as the inner exception; the message names the
                    // timeline so the user can tell which source failed.
                    throw new ErrorInfoException($"Failed to sync Outlook timeline \"{outlookCalendarTimeline.DisplayName}\"", ex);
                }
            }
            return new List<IEvent>();
        }

        protected override bool OnSupports(string sourceTypeName)
        {
            return sourceTypeName == OutlookCalendarHistoryLog.SourceTypeName;
        }

        #region Fields (3) 

        private readonly AppSettingsProvider _appSettingsProvider;
        private readonly IActivityService _activityService;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        #endregion Fields
    }
}
