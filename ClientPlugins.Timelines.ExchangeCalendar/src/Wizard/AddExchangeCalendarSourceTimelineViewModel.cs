/*
 * A wizard page for a calendar timeline backed by Office 365. It collects a display name and an
 * update interval, signs the user in, fetches their calendars and lets the user tick the ones the
 * timeline should read. When the page opens on an existing timeline, OnViewLoaded copies that
 * timeline's values into the page, restores its stored credentials and runs the connection test
 * without prompting. TestConnection refreshes the token, then loads the calendar list and
 * pre-checks calendars already stored on the timeline. When the wizard finishes, CanMoveToNextPage
 * moves to the UI dispatcher and TryConnect writes every field onto a new or edited timeline in
 * the shared wizard state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Paths;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// This is the only page of the wizard: GetNextPage returns null and IsLastPage is true, so
    /// CanMoveToNextPage acts as the finish check.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        
        private readonly Office365CalendarService office365CalendarService;
        /// <summary>
        /// Set true only around the TestConnection call in OnViewLoaded. Because TestConnection
        /// runs synchronously up to its first await, the flag is read before that call returns, so
        /// resetting it right afterwards is enough.
        /// </summary>
        private bool silent;
        /// <summary>
        /// Holds the interval in seconds as text for binding. CanMoveNextPage replaces text that
        /// cannot be parsed, so that int.Parse in TryConnect gets a valid number.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while TestConnection is running. OnCancel reads it to cancel the refresh,
        /// and TestConnection's finally block clears it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;


        public DelegateCommand TestConnectionCommand { get; set; }
        
 
        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                if (updateInterval == value)
                    return;

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        /// <summary>
        /// Starts true in the constructor, so no failure shows before the first test. A failed test
        /// or an exception in TryConnect sets it false.
        /// </summary>
        public bool IsAuthSuccess
        {
            get { return isAuthSuccess; }
            set
            {
                if (isAuthSuccess == value)
                    return;

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisible; }
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }


        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarList;}
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials, Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;
            // Name and Title come from the same translation key, but only Title is edited by the
            // user and copied to the timeline.
            Name = Translation.Current["Plugin.ExchangeCalendar.DisplayName"]; 
            Title = Translation.Current["Plugin.ExchangeCalendar.DisplayName"];
            // 3600 seconds is one hour, the same fallback that CanMoveNextPage and TryConnect use.
            UpdateInterval = "3600"; //in seconds
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = true;
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Only an edited timeline is prefilled; a new timeline keeps the constructor defaults
            // until the user runs the test.
            if (State.EditedTimeline != null)
            {
                // The cast throws if the edited timeline is not an ExchangeCalendarTimeline.
                var timeline = (ExchangeCalendarTimeline) State.EditedTimeline;

                Title = (string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                                ? Translation.Current["Plugin.ExchangeCalendar.DisplayName"]
                                : State.EditedTimeline.DisplayName);
                // Formatted with the invariant culture so the text parses back as an integer; an
                // interval of one hour gives "3600".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Copies the stored token into the shared credentials before the test runs; a
                // timeline without a token skips this step.
                if (timeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                silent = true;
                TestConnection();
                silent = false;
                // Disables manual testing after the automatic test; a failed test enables it again
                // through TestConnectionCommandCanEvaluate.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. Every exception is caught here and reported
        /// through Error, IsAuthSuccess and ConnectionStatusVisible.
        /// </summary>
        private async void TestConnection()
        {
            // Clears the feedback from the previous attempt before a new one starts.
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                try
                {
                    IsRefreshing = true;
                    cancellationTokenSource = new CancellationTokenSource();
                    ShowCancelButton = true;
                    // shouldAuthenticate is true only for a test the user starts. Because of
                    // ConfigureAwait(false), the code after this await may run off the UI thread,
                    // which is why the command update in the catch block goes through the
                    // dispatcher.
                    await authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: silent == false,
                        cancellationToken: cancellationTokenSource.Token).ConfigureAwait(false);

                    // Runs only after the token refresh succeeds; if either step throws, the catch
                    // block hides the calendar list.
                    await GetCalendarList().ConfigureAwait(false);

                    IsAuthSuccess = true;
                }
                catch (Exception ex)
                {
                    Error = ex;
                    IsAuthSuccess = false;

                    ApplicationLog.WriteError(ex);

                    Application.Current.Dispatcher.Invoke(TestConnectionCommandCanEvaluate);
                    ConnectionStatusVisible = true;
                    CalendarListVisible = false;
                }
            }
            finally
            {
                // Runs after success, failure or cancellation, so the busy indicator and the
                // cancel button never stay on.
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces CalendarList with freshly fetched items. For an edited timeline it then checks
        /// each item whose Id is stored in SelectedCalendars; for example, stored ids {a, c} and
        /// fetched items {a, b, c} leave a and c checked.
        /// </summary>
        private async Task GetCalendarList()
        {
            var timeline = (ExchangeCalendarTimeline) State.EditedTimeline;

            CalendarList = await office365CalendarService.GetCalendarViewModelItems();

            if (timeline != null)
            {
                if (timeline.SelectedCalendars != null)
                {
                    CalendarList.Each(a =>
                    {
                        if (timeline.SelectedCalendars.Contains(a.Id))
                            a.IsChecked = true;
                    });
                }
            }
               
            CalendarListVisible = true;
        }

        /// <summary>
        /// Task.Run moves the work to a pool thread, which then blocks on Dispatcher.Invoke.
        /// Validation, the message box and the state updates therefore run on the UI thread, while
        /// the caller still gets an awaitable task.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(CanMoveNextPageOnDispatcher);
        }

        private bool CanMoveNextPageOnDispatcher()
        {
            return Application.Current.Dispatcher.Invoke(CanMoveNextPage);
        }

        private bool CanMoveNextPage()
        {
            // Empty or non-integer text such as "abc" or "1.5" becomes 3600 here, so the int.Parse
            // in TryConnect does not throw on it.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int interval))
                UpdateInterval = "3600"; //in seconds

            if (!TryConnect())
            {
                // The connection status is shown only when the failure was not the "no calendars"
                // case, which already shows its own message.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when no calendar is checked or when anything throws. If no test has loaded
        /// CalendarList, it is null, the Where call throws, and the catch block reports that as
        /// Error.
        /// </summary>
        bool TryConnect()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                // An edited timeline is changed directly, so its name, interval and credentials
                // are already overwritten even when this method later returns false.
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ManicTimePaths.ExchangeCalendarTimelineTypeName,
                        ManicTimePaths.ExchangeCalendarTimelineTypeName);
                    timeline.SourceTypeName = ManicTimePaths.ExchangeCalendarTimelineTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title)
                    ? Translation.Current["Plugin.ExchangeCalendar.DisplayName"]
                    : Title;
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 3600 : int.Parse(UpdateInterval));

                //credentials
                timeline.AccessToken = credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

                //Even if these are here still they will not be saved to DB. Clearing.
                timeline.TryClearSensitiveDetailsFromExtensionData();

                timeline.Color = GetSelectedColor();

                if (credentials.SerializedTokenCache != null)
                {
                    // Each element is cast to int and copied into a new array; a null cache leaves
                    // the timeline's existing value unchanged.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(a => (int) a).ToArray();
                }

                timeline.SourceAddress = "";

                var calendars = CalendarList
                    .Where(a => a.IsChecked)
                    .ToArray();

                // The message box is modal. The flag set after it tells CanMoveNextPage to keep
                // the connection status hidden.
                if (!calendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow,
                        Translation.Current["Plugin.ExchangeCalendar.WizardTimeline.NoCalendarsSelected.Message"],
                        Translation.Current["Plugin.ExchangeCalendar.WizardTimeline.NoCalendarsSelected.Title"],
                        MessageButtons.Ok);
                    
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                else
                {
                    NoCalendarsSelectedMessageVisible = false;
                    timeline.SelectedCalendars = calendars.Select(cal => cal.Id).ToArray();
                }



                // Whether the timeline is added or updated depends on whether the page was opened
                // on an existing timeline.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);

                return true;

            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// An edited timeline keeps its own color; a new timeline gets the fixed RGB value 34, 139,
        /// 34.
        /// </summary>
        private int GetSelectedColor()
        {
            if (State.EditedTimeline != null)
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;

            return ColorHelper.RgbValuesToColor(34, 139, 34);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a test is running: it cancels and disposes the token source, then closes
        /// with Cancel. When nothing is running, it does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            var source = cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();

                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns bool so it can be passed to Dispatcher.Invoke as a function; callers ignore the
        /// returned value.
        /// </summary>
        bool TestConnectionCommandCanEvaluate()
        {
            TestConnectionCommand.CanExecute = true;
            return true;
        }
    }
}
