// Stand-in for the host: its global settings, which plug-ins read and subscribe to.
using System.ComponentModel;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDirectory { get; }

        /// <summary>The setting's value as T, or default when it isn't set.</summary>
        T Get<T>(string name);
    }

    /// <summary>The host's settings: named text values, and the data folder. Subscribers are told of each change.</summary>
    public class GlobalAppSettings
    {
        private readonly string _dataDirectory;
        private readonly Dictionary<string, string> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_values)
                return new Snapshot(_dataDirectory, new Dictionary<string, string>(_values));
        }

        public void Set(string name, string value)
        {
            lock (_values)
                _values[name] = value;
            Changed?.Invoke(GetSnapshot());
        }

        /// <summary>Calls handler with a new snapshot after each change, until the answer is disposed; a handler's error is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    handler(snapshot);
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(string dataDirectory, Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public string DataDirectory => dataDirectory;

            public T Get<T>(string name) =>
                values.TryGetValue(name, out var value) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value) : default;
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.DataDirectory;
    }
}
