// Stand-in for the host: its shared log and small helpers.
namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's application log; here it writes to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Write("info", message, args);

        public static void WriteError(string message, params object[] args) => Write("error", message, args);

        public static void WriteError(Exception exception) => Write("error", exception.ToString());

        private static void Write(string level, string message, params object[] args) =>
            Console.Error.WriteLine($"[{level}] " + (args.Length == 0 ? message : string.Format(message, args)));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelperExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] values) =>
            values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
    }
}
