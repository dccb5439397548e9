/*
 * A timeline that keeps its Google settings, the sign-in key and the ids of the calendars to show,
 * as entries of the base Timeline's Properties. Each getter and its setter use the same fixed key.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;
namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    /// <summary>The key that the timeline's Google sign-in (its stored token) is kept under.</summary>
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>("timeline_key");
        set => Properties["timeline_key"] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>("calendars_to_show");
        set => Properties["calendars_to_show"] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
}
