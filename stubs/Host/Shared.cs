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

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>A thread-safe cache whose entries expire cacheDuration after they were set.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly TimeSpan _cacheDuration;
        private readonly Dictionary<TKey, (TValue Value, DateTime SetUtc)> _entries = new();

        public LruCache(TimeSpan cacheDuration)
        {
            _cacheDuration = cacheDuration;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                    _entries[key] = (value, DateTime.UtcNow);
            }
        }

        /// <summary>The value set for key while it is fresh; default for a missing, expired or null key.</summary>
        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;
                if (DateTime.UtcNow - entry.SetUtc <= _cacheDuration)
                    return entry.Value;
                _entries.Remove(key);
                return default;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class UriParserHelper
    {
        /// <summary>The absolute URI the text holds, or null.</summary>
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while the file is held by another writer.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ObjectHelperExtensions
    {
        public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
    }
}
