// The Microsoft Graph calls of the calendar timeline, over REST with the signed-in user's bearer
// token. GRAPH_BASE_URI points them at another server.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public class DataAccessApi
{
    /// <summary>
    /// One HttpClient is shared by every instance and every call.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so Graph's "value"
    /// and "subject" fill Value and Subject.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The variable is read on every call. TrimEnd stops a base ending in "/" from producing "//me"
    /// in the URL.
    /// </summary>
    private static string BaseUri => (Environment.GetEnvironmentVariable("GRAPH_BASE_URI") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

    /// <summary>
    /// GetCalendars reads every page before it returns the array.
    /// </summary>
    public Task<Office365CalendarData[]> GetCalendars(string accessToken)
        => GetPages<Office365CalendarData>(accessToken, $"{BaseUri}/me/calendars").ToArrayAsync().AsTask();

    /// <summary>The calendar's events and occurrences that overlap [from, to] (local times), page by page.</summary>
    public IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        => GetPages<Office365CalendarItem>(accessToken,
            $"{BaseUri}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Iso8601(from)}&endDateTime={Iso8601(to)}");

    /// <summary>
    /// mailboxSettings is a single object, so it is fetched with one request and no paging.
    /// </summary>
    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        => Get<Office365TimeZone>(accessToken, $"{BaseUri}/me/mailboxSettings");

    private static async IAsyncEnumerable<T> GetPages<T>(string accessToken, string uri)
    {
        // Each page's nextLink is the complete URL of the next request, and the loop ends at the
        // first page that has none. The items of a page are yielded before the next page is
        // fetched.
        for (var next = uri; next != null;)
        {
            var page = await Get<Page<T>>(accessToken, next).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            next = page.NextLink;
        }
    }

    private static async Task<T> Get<T>(string accessToken, string uri)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        // A status that is not 2xx throws HttpRequestException, which also stops GetPages partway
        // through.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
    }

    /// <summary>
    /// A Local or Unspecified DateTime takes the machine's offset, so 09:00 at +02:00 becomes
    /// 09:00:00+02:00. Escaping keeps the "+" from being read as a space in the query.
    /// </summary>
    private static string Iso8601(DateTime localTime) => Uri.EscapeDataString(new DateTimeOffset(localTime).ToString("yyyy-MM-ddTHH:mm:sszzz"));

    private sealed class Page<T>
    {
        /// <summary>
        /// Value starts empty, so a page without "value" yields no items.
        /// </summary>
        public T[] Value { get; set; } = [];

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
