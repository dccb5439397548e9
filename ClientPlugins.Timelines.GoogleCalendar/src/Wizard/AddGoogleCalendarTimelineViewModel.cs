/*
 * Drives the single wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * the authorize command first obtains OAuth credentials under a freshly generated key and then
 * loads the calendar list for that key. For an existing timeline, OnViewLoaded loads the list
 * under the timeline's stored key and pre-checks its saved calendars, with authorization disabled.
 * Moving to the next page saves on the UI dispatcher, either building a new timeline through the
 * factory or updating the edited one with the checked calendar ids. Failures are stored in Error,
 * which shows them to the user and clears ConnectionSuccessful.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per view model. Credentials are requested and calendars are listed under
        /// this key, and a new timeline stores it as its TimelineKey, which ties all three
        /// together.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        private UserCredential credential;
        /// <summary>
        /// Non-null only while LoadCredentialsAsync is being awaited, and OnCancel checks it to
        /// decide whether there is an authorization to abort.
        /// </summary>
        private CancellationTokenSource authorizationCancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                // This setter notifies ConnectionSuccessful and HasErrors rather than its own
                // name.
                OnPropertyChanged("ConnectionSuccessful");
                OnPropertyChanged("HasErrors");
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                // Every change of value is passed to ViewHelper.ShowError, so assigning an error
                // also displays it.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        /// <summary>
        /// Example: for a new timeline whose credential was obtained but whose calendar list failed
        /// to load, Error is set and this is false. An edited timeline needs no credential here.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current["Google"];
            Title = Translation.Current["Google"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            // Runs in two phases. If authorization fails, the credential is cleared and the
            // command stops before any calendar list is loaded. If only the calendar list fails,
            // the error is recorded and the status is still shown.
            AuthorizeCommand = new DelegateCommand(async () =>
            {
                try
                {
                    IsRefreshing = true;
                    ShowCancelButton = true;
                    authorizationCancellationTokenSource = new CancellationTokenSource();
                    await LoadCredentialsAsync(authorizationCancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled authorization records no error and leaves the status hidden,
                    // while the finally block still resets the busy state.
                    return;
                }
                catch (Exception ex)
                {
                    credential = null;
                    Error = ex;
                    ConnectionStatusVisible = true;
                    return;
                }
                finally
                {
                    ShowCancelButton = false;
                    IsRefreshing = false;
                    // Cleared so that OnCancel does nothing once authorization has finished.
                    authorizationCancellationTokenSource = null;
                }

                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }

                OnPropertyChanged("Title");
                ConnectionStatusVisible = true;
            });
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Authorization applies only to new timelines. An edited timeline reuses its stored
            // key, so the command is disabled and the calendar list is loaded directly.
            bool canExecute = State.EditedTimeline == null;
            if (!canExecute)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google"] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
            AuthorizeCommand.CanExecute = canExecute;
        }

        /// <inheritdoc />
        /// <remarks>Always final page.</remarks>
        public override async Task<bool> CanMoveToNextPage()
        {
            // Starts the save on a pool task. SaveTimeline sets bound properties and wizard state,
            // so InvokeSaveTimeline marshals it onto the dispatcher. A false result keeps the
            // wizard on this page.
            return await Task.Factory.StartNew(() => InvokeSaveTimeline());
        }

        private async Task<bool> LoadCredentialsAsync(CancellationToken cancellationToken)
        {
            credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
            return credential != null;
        }

        /// <summary>
        /// Saves the timeline.
        /// </summary>
        private bool SaveTimeline()
        {
            // The status is hidden first and shown again only if the calendar check below fails.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be saved without a credential. This path returns false
                // without setting Error.
                if (credential == null)
                    return false;

                // The timeline is created from an empty JSON settings object, and its fields are
                // then filled in here.
                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "{}");
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = string.Empty;
                timeline.TimelineKey = this.timelineKey;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Timeline"];
            // The one-minute refresh interval is applied to new and edited timelines alike.
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // A list that was never loaded is treated as empty, so the check below then fails.
            var calendarsToShow = CalendarList?.Where(x => x.IsChecked).ToArray() ?? [];

            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException("You need to select at least one calendar!");
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = calendarsToShow.Select(x => x.Id).ToArray();

            // Only a timeline that was not already being edited is added; an existing one is
            // updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while authorization is in progress. It cancels the pending credential
            // request, disposes the source and closes the window with Cancel; otherwise this
            // override does nothing.
            if (authorizationCancellationTokenSource != null)
            {
                authorizationCancellationTokenSource.Cancel();
                authorizationCancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private async Task LoadCalendarListAsync()
        {
            // The cast yields null when a new timeline is being added.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                // A new timeline lists calendars under the key that authorization used.
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                if (timeline.CalendarsToShow != null)
                {
                    // Only sets IsChecked to true for returned calendars whose id was saved. Saved
                    // ids that no longer appear in the list are simply not matched.
                    CalendarList.Each(x => { if (timeline.CalendarsToShow.Contains(x.Id)) { x.IsChecked = true; } });
                }
            }

            // The list becomes visible after either branch has assigned it.
            CalendarListVisible = true;
        }

        private bool InvokeSaveTimeline()
        {
            // Dispatcher.Invoke blocks the calling pool thread until SaveTimeline finishes on the
            // UI thread and passes back its result.
            return Application.Current.Dispatcher.Invoke(() => SaveTimeline());
        }
    }
}
