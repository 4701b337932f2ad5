// Stand-in for the host: what the calendar timelines use of it: day numbers and the day-start shift,
// colours, descriptions, background work, and saving a timeline.
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How far after midnight the user's day starts (the setting DayStartShift, a time span).</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;

        public static implicit operator DayStartShift(TimeSpan shift) => new(shift);
    }

    /// <summary>
    /// Days are day numbers (DateOnly.DayNumber). A day runs from its midnight plus the shift to its inclusive end,
    /// a tick before the next day starts.
    /// </summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) => settings.Get<TimeSpan>("DayStartShift");

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) =>
            AsStartDateTime(date + 1, dayStartShift).AddTicks(-1);

        /// <summary>The calendar day that a local time belongs to, given the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>A local time moved back by the shift, onto the unshifted calendar.</summary>
        public static DateTime GetShiftedTime(this TimeSpan dayStartShift, DateTime time) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The calendar day of a time that is not shifted.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            GetPluginDetailsDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours as the host keeps them: 0xRRGGBB in an int (with alpha, 0xAARRGGBB).</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

        /// <summary>A colour written as #RRGGBB or #AARRGGBB.</summary>
        public static int ToArgb(string color)
        {
            var value = Convert.ToUInt32(color.TrimStart('#'), 16);
            return (int)(color.TrimStart('#').Length <= 6 ? value | 0xFF000000 : value);
        }

        public static int ToRgb(this string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the name, the same for the same name.</summary>
        public static int GetRandomColor(string name)
        {
            var hash = name.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
            return ColorHelper.RgbValuesToColor((byte)(64 + hash % 160), (byte)(64 + (hash >> 8) % 160), (byte)(64 + (hash >> 16) % 160));
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    /// <summary>
    /// The host keeps timeline passwords protected with the user's key of its OS; that protection is not part of
    /// the stand-in, which keeps them as given.
    /// </summary>
    public static class PasswordProtection
    {
        public static string Decrypt(string storedPassword) => storedPassword;
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        /// <summary>The colour as #AARRGGBB text, which views take as a brush.</summary>
        public static string FromArgb(int argb) => $"#{argb:X8}";
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines to the host's store; the stand-in keeps them in memory.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
            {
                timeline.Timestamp++;
                if (!SavedTimelines.Contains(timeline))
                    SavedTimelines.Add(timeline);
            }
            return Task.FromResult(timeline);
        }
    }
}
