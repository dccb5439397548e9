/*
 * Backs the single-page wizard that creates or edits an Outlook calendar timeline. On load it
 * lists every Outlook calendar folder as a checkable item and, when editing, restores the saved
 * selection, title, interval and category flag. Moving next validates the interval, then Finish
 * builds or updates the timeline, runs a trial import of today's events and hands the timeline to
 * the wizard state. Any failure on that path is stored in Error and keeps the wizard open.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Bindable properties raise PropertyChanged only when the value actually changes.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        private string _updateInterval;
        private string _title;
        private List<OutlookCalendarModelItem>? _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception? _error;
        private bool _useCategories;

        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value)
                    return;
                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => _outlookCalendars;
            set
            {
                if (_outlookCalendars == value)
                    return;
                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception? Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Computed and not raised by the OutlookCalendars setter, so OnViewLoaded raises it by
        /// hand after filling the list.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null ? OutlookCalendars.Count > 1 : false;

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["New Outlook source"];
            Title = Translation.Current["New Outlook source"];
            // Interval is held as text in seconds for binding; 300 means five minutes.
            UpdateInterval = "300";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public bool UseCategories
        {
            get => _useCategories;
            set
            {
                if (_useCategories == value) return;
                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        /// <summary>
        /// If the folders cannot be read, the error is shown and the wizard closes with Cancel
        /// before any other state is touched.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            try
            {
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a}).ToList();
                
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }
            // A single calendar is pre-checked, so a one-calendar user can finish without
            // selecting anything.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose id matches a stored calendar; stored calendars
                // that no longer exist in Outlook are simply not shown.
                OutlookCalendars.Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)).Each(a => a.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["New Outlook source"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so an interval of 300 seconds shows as "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }
            OnPropertyChanged(nameof(MultipleCalendars));
        }

        /// <summary>
        /// Task.Run only gives the caller something to await; the body is marshalled onto the UI
        /// dispatcher, so bound properties and Finish run on the UI thread.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {

                    // Empty or non-numeric input falls back to 300, so Finish can parse it; for
                    // example "abc" becomes "300".
                    if (String.IsNullOrEmpty(UpdateInterval))
                    {
                        UpdateInterval = "300";
                    }

                    int num;
                    if (!int.TryParse(UpdateInterval, out num))
                    {
                        UpdateInterval = "300";
                    }
                    if (Finish())
                    {
                        return true;
                    }
                    // Reached when nothing is checked or Finish caught an error; only the latter
                    // case also sets Error.
                    ConnectionStatusVisible = true;
                    return false;

                });
            });
        }

        /// <summary>
        /// No further page: IsLastPage is true, and CanMoveToNextPage does all the work.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
           return null;
        }

        /// <summary>
        /// Returns false without changes when no calendar is checked, and false with Error set when
        /// anything throws; the timeline is added or updated only after the trial import succeeds.
        /// </summary>
        private bool Finish()
        {
            try
            {
                // Calendar names and ids come from the current Outlook folders, while colors come
                // from GetColor so previously saved colors survive an edit.
                var calendars = OutlookCalendars.Where(a => a.IsChecked).Select(a => new OutlookCalendar() { Name = a.OutlookCalendarFolder.Name, OutlookCalendarId = a.OutlookCalendarFolder.Id, Color = GetColor(a.OutlookCalendarFolder.Id) }).ToList();
                if (calendars.Count() == 0)
                {
                    return false;
                }
                OutlookCalendarTimeline editedTimeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline gets the source type name both as its type and as its source
                    // type, matching the registrations made by the plugin.
                    editedTimeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarHistoryLog.SourceTypeName, OutlookCalendarHistoryLog.SourceTypeName);
                    editedTimeline.SourceTypeName = OutlookCalendarHistoryLog.SourceTypeName;
                }
                else
                    editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
                editedTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["New Outlook source"];
                // After CanMoveToNextPage's checks the text parses; the empty-string fallback
                // repeats the 300-second default.
                editedTimeline.UpdateInterval = TimeSpan.FromSeconds((String.IsNullOrEmpty(UpdateInterval)) ? 300 : int.Parse(UpdateInterval));
                // The returned events are discarded; the call runs the importer over today and
                // tomorrow's dates, so a calendar that cannot be read throws here and nothing is
                // saved.
                OutlookCalendarImporter.GetEvents(calendars,
                    UseCategories,
                    () => _timelineEntityFactory.Create<Group>(editedTimeline),
                    () => _timelineEntityFactory.Create<Activity>(editedTimeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    _globalAppSettings.GetSnapshot(null, false).GetDayStartShift());
                editedTimeline.OutlookCalendars = calendars;
                editedTimeline.UseCategories = UseCategories;
                // Blank address for this source, since the calendars are identified by their ids.
                editedTimeline.SourceAddress = "";
                
                // A new timeline is added to the wizard state; an edited one is updated in place.
                if (State.EditedTimeline == null)
                    State.AddTimeline(editedTimeline);
                else
                    State.UpdateTimeline(editedTimeline);
                return true;
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Keeps a calendar's saved color when editing; two stored entries with the same id make
        /// SingleOrDefault throw, which Finish reports through Error.
        /// </summary>
        private int GetColor(string outlookCalendarId)
        {
            if (State.EditedTimeline != null)
            {
                OutlookCalendar calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == outlookCalendarId);
                if (calendar != null)
                    return calendar.Color;
            }
            // New calendars, and calendars not stored before, get the default RGB 142, 170, 219.
            return ColorHelper.RgbValuesToColor(142, 170, 219);
        }
        
    }
}
