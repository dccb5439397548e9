/*
 * Fetches calendar activities for a timeline and reads raw calendar items from an Exchange Web
 * Services endpoint. The date-range GetActivities casts the timeline, copies its token into the
 * shared credentials when one is present, and passes the work to ExchangeCalendarImporter. The
 * day-number overload walks the days backwards and calls the date-range overload once per day.
 * GetCalendarItems builds a basic-auth HTTPS client, runs a FindItem calendar view through
 * GetItems, and then closes or aborts the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
public class ExchangeCalendarService
{
	public static Activity[] GetActivities(Office365Credentials credentials, Timeline timeline, DateTime from, DateTime to, string query,
		DefaultNodeBehavior defaultNodeBehavior, Office365CalendarService office365CalendarService, IPE passwordStore, GlobalAppSettings globalAppSettings,
		Func<Group> getNewGroup, Func<Activity> getNewActivity)
	{
		// The cast throws InvalidCastException when a timeline of any other type is passed.
		var exchangeCalendarTimeline = (ExchangeCalendarTimeline) timeline;
		// Without a token, the credentials are left as they are and the importer relies on
		// whatever global credentials were already set.
		if (exchangeCalendarTimeline.AccessToken != null)
			credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

		return ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, getNewGroup, getNewActivity, from, to, office365CalendarService,
			passwordStore.Decrypt, globalAppSettings.GetSnapshot().GetDayStartShift());
	}

	public static IEnumerable<Activity> GetActivities(Office365Credentials credentials, Timeline timeline, int startDate, int endDate, string query,
		DefaultNodeBehavior defaultNodeBehavior, Office365CalendarService office365CalendarService, IPE passwordStore, GlobalAppSettings globalAppSettings,
		Func<Group> getNewGroup, Func<Activity> getNewActivity)
	{
		TimeSpan dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

		// Days run from endDate down to startDate inclusive, so the newest day comes first; for
		// example, start 3 and end 5 yields days 5, 4, 3. When endDate is less than startDate,
		// nothing is yielded. This is an iterator, so no requests are made until the result is
		// enumerated.
		for (var day = endDate; day >= startDate; day--)
		{
			foreach (var activity in GetActivities(credentials, timeline, day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift),
				query, defaultNodeBehavior, office365CalendarService, passwordStore, globalAppSettings, getNewGroup, getNewActivity))
				yield return activity;
		}
	}

	public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
	{
		// The EWS_URI environment variable, when set, replaces the default endpoint.
		var endpointUrl = new Uri(Environment.GetEnvironmentVariable("EWS_URI") ?? "https://outlook.office365.com/EWS/Exchange.asmx");
		var httpsBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
		{
			Security =
			{
				Mode = BasicHttpSecurityMode.Transport,
				Transport = {ClientCredentialType = HttpClientCredentialType.Basic},
			},
		};
		var endpointAddress = new System.ServiceModel.EndpointAddress(endpointUrl);
		
		var serviceClient = new ExchangeServicePortTypeClient(httpsBinding, endpointAddress);
		serviceClient.ClientCredentials.UserName.UserName = username;
		serviceClient.ClientCredentials.UserName.Password = password;
		
		try
		{
			// The view returns at most 1000 entries for the whole range.
			var items = GetItems(serviceClient, new CalendarViewType()
			{
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = 1000,
				MaxEntriesReturnedSpecified = true,
			});
			// GetItems has already received the response array, so its lazily cast result can
			// still be enumerated after Close.
			serviceClient.Close();
			return items;
		}
		catch
		{
			// Abort tears the channel down without the graceful close, which could itself fail on
			// a faulted channel; the original exception is then rethrown.
			serviceClient.Abort();
			throw;
		}
	}

	private static IEnumerable<CalendarItemType> GetItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
	{
		var request = new FindItemType();
        
		request.ParentFolderIds = new DistinguishedFolderIdType[1] { new DistinguishedFolderIdType() };
		request.ParentFolderIds[0].Id = DistinguishedFolderIdNameType.calendar;

		request.ItemShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.Default };
		request.Traversal = ItemQueryTraversalType.Shallow;

		request.Item = calendarView;

		var response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, request));

		// Only the first response message is checked, since the request names a single folder.
		if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
		{
			throw new Exception(string.Format(@"CalendarView request failed. ResponseCode {0}, message {1}",
				response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
				response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
		}

		var itemArray = ((FindItemResponseMessageType) response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

		// Items is null when the range has no events, so an empty sequence is returned.
		if (itemArray.Items == null)
			return Enumerable.Empty<CalendarItemType>();

		return itemArray.Items.Cast<CalendarItemType>();
	}

}
