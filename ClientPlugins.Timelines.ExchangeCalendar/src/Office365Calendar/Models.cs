// The Microsoft Graph calendar resources that the timeline reads, in Graph's own JSON names.
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarData
{
    private string _color;

    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>Graph's hexColor ("#rrggbb"); null where the calendar has none.</summary>
    [JsonPropertyName("hexColor")]
    public string Color
    {
        get => _color;
        set => _color = string.IsNullOrEmpty(value) ? null : value;
    }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public class Office365CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public Office365Location Location { get; set; }
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    public Office365DateTimeTimeZone Start { get; set; }
    public Office365DateTimeTimeZone End { get; set; }
}

public class Office365Location
{
    public string DisplayName { get; set; }
}

/// <summary>Graph's dateTimeTimeZone: a wall-clock time and the time zone it is in.</summary>
public class Office365DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public record CalendarWithItems(Office365CalendarData Calendar, Office365CalendarItem[] Items);

/// <summary>The mailbox's time zone (mailboxSettings.timeZone).</summary>
public class Office365TimeZone
{
    public string TimeZone { get; set; }
}

/// <summary>A calendar item's start and end in local time.</summary>
public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
