using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public static class CalendarItemService
{
    /// <summary>The item's start and end in local time, clipped to [from, to]; null where the item falls outside.
    /// Its times are in the time zone that they name, else in the mailbox's (mailboxTimeZone).</summary>
    public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
    {
        var start = ToLocalTime(item.Start, mailboxTimeZone);
        var end = ToLocalTime(item.End, mailboxTimeZone);
        if (end <= from || start >= to)
            return null;
        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToLocalTime(Office365DateTimeTimeZone time, TimeZoneInfo mailboxTimeZone)
        => TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            string.IsNullOrEmpty(time.TimeZone) ? mailboxTimeZone : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone),
            TimeZoneInfo.Local);
}

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour (0xAARRGGBB) of a calendar that has none of its own.</summary>
    public static int Get() => unchecked((int)0xFF4286F4);
}
