// Stand-in for the host's shared helpers that the plugins call: strings, colours, dates, threads,
// the day-start shift and activity descriptions.
using System.Drawing;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
            => candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>Colours as the host stores them: an int, 0xRRGGBB, or 0xAARRGGBB where it says Argb.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>An HTML colour ("#4286f4" or a colour name) as 0xAARRGGBB.</summary>
        public static int ToArgb(this string htmlColor) => ColorTranslator.FromHtml(htmlColor).ToArgb();

        public static int ToRgb(this string htmlColor) => htmlColor.ToArgb() & 0xFFFFFF;
    }

    /// <summary>A colour (0xRRGGBB) picked at random, the same each time for the same seed.</summary>
    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string seed) => new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c))).Next(0x1000000);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How long after midnight the host's day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftExtensions
    {
        /// <summary>The setting day_start_shift ("04:00:00"), none when unset.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
            => new(snapshot.Get<TimeSpan?>("day_start_shift") ?? TimeSpan.Zero);

        /// <summary>The time on the unshifted clock: the shifted day's start is midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The date of the shifted day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    public static class DateTimeHelper
    {
        /// <summary>The date of a time that carries no day-start shift, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>Day numbers (DateOnly.DayNumber) to the start and end of the shifted day.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift)
            => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => (day + 1).AsStartDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description)
            => string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description)
            => GetPluginDetailsDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    /// <summary>An error whose message the host shows to the user as it is.</summary>
    public class ErrorInfoException(string message, Exception innerException) : Exception(message, innerException)
    {
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb)
            => System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
