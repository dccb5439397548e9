/*
 * Converts Exchange calendar entries within a requested time range into ManicTime activities, each
 * attached to a group. GetEvents chooses the path from the timeline. When both legacy credential
 * properties are present, it fetches items through the legacy web service. Otherwise it requires
 * an access token and loads the selected calendars and the mailbox time zone from the Office 365
 * service. Both paths filter items to the range, build a display name and set times, with all-day
 * items spanning the whole range.
 */
using System;
using System.Collections.Generic;
using Exchange365WS;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Legacy credentials take precedence: a timeline holding both properties never reaches the
        // access-token path, even if it also has a token.
        if (timeline.Properties.TryGetValue(ExchangeCalendarTimeline.LegacyUsernameKey, out var email) && timeline.Properties.TryGetValue(ExchangeCalendarTimeline.LegacyEncryptedPasswordKey, out var encryptedPassword))
        {
            // The fetch window is widened by a day on each side; the exact from/to filtering
            // happens afterwards in GetEventsForLegacyTimeline.
            var exchangeCalendarItemTypes = ExchangeCalendarService.GetCalendarItems((string)email, decryptPassword((string)encryptedPassword), from.AddDays(-1), to.AddDays(1)).ToArray();

            return GetEventsForLegacyTimeline(getNewActivity, getNewGroup, exchangeCalendarItemTypes, from, to, dayStartShift);
        }

        if (timeline.AccessToken == null)
        {
            throw new Exception("Unhandled timeline type properties");
        }

        // Blocks on the asynchronous calls until all calendars with their items and the time-zone
        // setting are loaded, using the same widened window.
        var calendarWithItemsList = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
        var office365TimeZone = office365CalendarService.GetTimezoneSetting(timeline).Result;

        // A null or empty calendar selection sets isAllCalendars, which labels every group as
        // Exchange instead of by calendar name.
        return GetEventsForModernTimeline(getNewActivity, getNewGroup, calendarWithItemsList, from, to, dayStartShift, office365TimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
    }

    private static Activity[] GetEventsForModernTimeline(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarWithItemsList, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone office365TimeZone, bool isAllCalendars)
    {
        var activityList = new List<Activity>();

        var officeTimezone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);

        foreach (var (calendarData, items) in calendarWithItemsList)
        {
            // A new group object is requested per calendar even in all-calendars mode, so several
            // groups may carry the same Exchange name and source id.
            var group = isAllCalendars
                ? getNewGroup().ForAllCalendars()
                : getNewGroup().ForCalendar(calendarData.Name, calendarData.Color);

            foreach (var item in items)
            {
                // An all-day item is kept only when its start equals the range start after
                // GetShiftedTime with dayStartShift.
                if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }

                var activityTimeSpan = CalendarItemService.GetTimes(item, officeTimezone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                // A null span from GetTimes drops a timed item; all-day items pass even then,
                // because their times come from from and to.
                if (!item.IsAllDay && activityTimeSpan == null)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = item.Id;
                // Example: subject Standup, location Room 1 and categories Blue and Team give
                // Standup (Room 1) (Blue, Team); empty parts add nothing.
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" ({item.Location.DisplayName})") + (item.Categories is { Count: > 0 } ? $" ({string.Join(", ", item.Categories)})" : "");
                string originalDisplayName = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(originalDisplayName);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(originalDisplayName);

                activity.Group = group;

                if (item.IsAllDay)
                {
                    // All-day items cover the whole requested, unshifted range and are flagged
                    // inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = activityTimeSpan.StartTime;
                    activity.EndTime = activityTimeSpan.EndTime;
                }

                activityList.Add(activity);
            }
        }

        return activityList.ToArray();
    }

    /// <summary>
    /// The calendar name serves as display name, key and source id; a null color falls back to RGB
    /// 66, 134, 244.
    /// </summary>
    private static Group ForCalendar(this Group group, string calendarName, string? calendarColor)
    {
        group.DisplayName = calendarName;
        group.DisplayKey = group.DisplayName;
        group.Color = calendarColor?.ToRgb() ?? ColorHelper.RgbValuesToColor(66, 134, 244);
        group.SourceId = calendarName;

        return group;
    }

    private static Group ForAllCalendars(this Group group)
    {
        group.DisplayName = "Exchange";
        group.SourceId = "Exchange";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(66, 134, 244);

        return group;
    }

    /// <summary>
    /// All items share one Exchange group, built the same way as ForAllCalendars; item times are
    /// converted with ToLocalTime before every comparison.
    /// </summary>
    private static Activity[] GetEventsForLegacyTimeline(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var activityList = new List<Activity>();
        var group = getNewGroup();
        group.DisplayName = "Exchange";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(66, 134, 244);
        group.SourceId = "Exchange";

        foreach (var item in items)
        {
            if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
            {
                continue;
            }

            // Timed items must overlap the unshifted range: an item ending exactly at from or
            // starting exactly at to is skipped.
            if (!item.IsAllDayEvent && (item.End.ToLocalTime() <= from || item.Start.ToLocalTime() >= to))
            {
                continue;
            }

            var activity = getNewActivity();
            activity.SourceId = item.ItemId.Id;

            activity.DisplayName = item.Subject
                               + (string.IsNullOrEmpty(item.Location) ? "" : $" ({item.Location})")
                               + (item.Categories == null || !item.Categories.Any() ? "" : $" ({string.Join(", ", item.Categories)})");
            string originalDisplayName = item.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(originalDisplayName);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(originalDisplayName);

            activity.Group = group;
            if (item.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Times are clipped to the range; with from 8:00, to 18:00 and an item from 7:00
                // to 9:00, the activity runs 8:00 to 9:00.
                activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
            }

            activityList.Add(activity);
        }

        return activityList.ToArray();
    }
}
