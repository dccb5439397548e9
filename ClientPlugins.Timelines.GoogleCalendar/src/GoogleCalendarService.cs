/*
 * Wraps Google Calendar access for one desktop timeline. Each public call gets read-only OAuth
 * credentials for the timeline key, builds a fresh CalendarService from them, and passes it to
 * GoogleApiService for the request. Tokens persist in a file data store, so only the first use of
 * a key needs an interactive sign-in. Colour definitions are fetched on the first event query and
 * then kept in CalendarColors. List entries become WPF items with brushes.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _dataStore;
        private readonly string _secret = "YOUR_CLIENT_SECRET";

        private readonly string _clientId =
            "YOUR_CLIENT_ID.apps.googleusercontent.com";

        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            // With false as the second argument, keyPath is a folder under the user's application
            // data directory rather than an absolute path. All timelines share this store, keyed
            // by timelineKey.
            _dataStore = new FileDataStore(keyPath, false);
        }

        public async Task<UserCredential> GetCredentialsAsync(
            string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets {ClientId = _clientId, ClientSecret = _secret};
                string[] scopes = {CalendarService.Scope.CalendarReadonly};

                // timelineKey is the user key the token is stored under, so each timeline keeps
                // its own sign-in. A key with no stored token starts the browser consent flow.
                return await GoogleWebAuthorizationBroker
                    .AuthorizeAsync(secrets, scopes, timelineKey,
                        cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is rewrapped here; cancellation and other failures reach
                // the caller unchanged.
                throw new Exception("Cannot create google calendar service, id or secret is empty", ex);
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey,
            DateTime from, DateTime to, string[] calendarIds)
        {
            // Colours are loaded once and reused, so later calls skip this request even for a
            // different timelineKey.
            if (CalendarColors == null)
            {
                await GetColorDefinitions(timelineKey);
            }

            var service = await GetService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to,
                calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var service = await GetService(timelineKey).ConfigureAwait(false);
            var calendars = await GoogleApiService.GetCalendarListAsync(service).ConfigureAwait(false);
            return calendars.Items.Select(MapCalendarEntry).ToArray();
        }

        private GoogleCalendarListItem MapCalendarEntry(CalendarListEntry entry)
        {
            // Primary is nullable, and null counts as not primary, so only the primary calendar
            // starts checked.
            var isChecked = entry.Primary ?? false;
            var color = ToColor(entry.BackgroundColor.ToArgb());
            return new GoogleCalendarListItem
            {
                IsChecked = isChecked,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(color)
            };
        }

        private Color ToColor(int argb)
        {
            // Splits the packed int into channels for the WPF Color; for example, 0xFF336699 gives
            // A=255, R=51, G=102, B=153.
            var col = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(col.A, col.R, col.G, col.B);
        }

        private async Task GetColorDefinitions(string timelineKey)
        {
            var service = await GetService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service).ConfigureAwait(false);
        }

        private async Task<CalendarService> GetService(string timelineKey)
        {
            // Each call runs authorization again and builds a new service; the stored token avoids
            // a repeated sign-in.
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credentials,
                BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI") ?? "https://www.googleapis.com/calendar/v3/",
                ApplicationName = "ManicTime GoogleCalendar Timeline"
            });
        }
    }
}
