/*
 * Exposes a timeline's stored authentication and calendar settings as typed properties backed by
 * the base class's Properties dictionary. Each getter reads its snake_case key through
 * GetPropertyValueOrDefault and each setter writes the same key, so a property and its key string
 * must stay identical or stored values become unreadable.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    /// <summary>
    /// Key strings only; no property below reads or writes these keys.
    /// </summary>
    public const string LegacyUsernameKey = "username";
    public const string LegacyEncryptedPasswordKey = "encrypted_password";

    public int Color
    {
        get => GetPropertyValueOrDefault<int>("color");
        set => Properties["color"] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>("access_token");
        set => Properties["access_token"] = value;
    }

    /// <summary>
    /// Cache contents are stored as an int array, whereas Office365Authentication serializes the
    /// cache as bytes.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>("serialized_token_cache");
        set => Properties["serialized_token_cache"] = value;
    }

    /// <summary>
    /// Kept as a string, so any parsing into a date is left to whoever reads it.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>("valid_until_utc");
        set => Properties["valid_until_utc"] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>("serialized_token_cache_format");
        set => Properties["serialized_token_cache_format"] = value;
    }

    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>("exchange_calendar_id");
        set => Properties["exchange_calendar_id"] = value;
    }

    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>("selected_calendars");
        set => Properties["selected_calendars"] = value;
    }

    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
}
