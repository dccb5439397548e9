using System;

namespace ManicTime.GoogleCalendar;

/// <summary>One calendar's events over a time range: the calendar's id, title and colour (0xRRGGBB).</summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

/// <summary>An event of a calendar. Times are local; an all-day event runs from its first day's midnight to the
/// midnight after its last day.</summary>
public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
