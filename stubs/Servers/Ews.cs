// Stand-in for Exchange Web Services' FindItem (SOAP 1.1, POST /EWS/Exchange.asmx): the calendar
// items of the "ews" part of the data file that overlap the requested CalendarView, answered only
// to the Basic user and password that it names (401 otherwise), and the error ResponseClass that
// EWS answers to a CalendarView whose end date is before its start date.
//   "ews": {"user", "password", "items": [{"id", "subject", "location", "categories", "isAllDayEvent",
//           "start", "end" (ISO 8601, UTC)}]}
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using static Servers.StandInServers;

namespace Servers;

public static class Ews
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void MapEws(this WebApplication app, JsonElement ews)
    {
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{ews.GetProperty("user").GetString()}:{ews.GetProperty("password").GetString()}"));

        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            // Only this one Basic header passes; EWS also takes schemes such as NTLM or OAuth
            // bearer tokens, which get 401 here.
            if (context.Request.Headers.Authorization != basic)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }
            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            // Single throws on a FindItem without exactly one CalendarView, such as an
            // IndexedPageItemView one, which EWS serves.
            var view = request.Descendants(M + "FindItem").Elements(M + "CalendarView").Single();
            var (from, to) = (Utc((string)view.Attribute("StartDate")), Utc((string)view.Attribute("EndDate")));
            XElement message;
            if (to < from)
                message = Message("Error", "ErrorCalendarEndDateIsEarlierThanStartDate", "EndDate is earlier than StartDate", null);
            else
            {
                // Folder IDs in the request are ignored; EWS searches the named folders.
                var items = ews.GetProperty("items").EnumerateArray()
                    .Where(i => Utc(i.GetProperty("end").GetString()) > from && Utc(i.GetProperty("start").GetString()) < to)
                    .OrderBy(i => Utc(i.GetProperty("start").GetString()))
                    .ToArray();
                var max = (int?)view.Attribute("MaxEntriesReturned") ?? items.Length;
                message = Message("Success", "NoError", null, new XElement(M + "RootFolder",
                    new XAttribute("TotalItemsInView", items.Length),
                    new XAttribute("IncludesLastItemInRange", items.Length <= max),
                    new XElement(T + "Items", items.Take(max).Select(CalendarItem))));
            }
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                    new XElement(M + "ResponseMessages", message))));
            return Results.Content(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    private static XElement Message(string responseClass, string responseCode, string text, XElement rootFolder)
        => new(M + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
            text == null ? null : new XElement(M + "MessageText", text),
            new XElement(M + "ResponseCode", responseCode),
            rootFolder);

    /// <summary>
    /// Fields are fixed whatever ItemShape is asked for; EWS returns the requested BaseShape and
    /// AdditionalProperties.
    /// </summary>
    private static XElement CalendarItem(JsonElement item) => new(T + "CalendarItem",
        new XElement(T + "ItemId", new XAttribute("Id", item.GetProperty("id").GetString()!)),
        new XElement(T + "Subject", item.GetProperty("subject").GetString()),
        item.TryGetProperty("categories", out var categories)
            ? new XElement(T + "Categories", categories.EnumerateArray().Select(c => new XElement(T + "String", c.GetString())))
            : null,
        new XElement(T + "Start", item.GetProperty("start").GetString()),
        new XElement(T + "End", item.GetProperty("end").GetString()),
        new XElement(T + "IsAllDayEvent", item.TryGetProperty("isAllDayEvent", out var allDay) && allDay.GetBoolean()),
        item.TryGetProperty("location", out var location) ? new XElement(T + "Location", location.GetString()) : null);
}
