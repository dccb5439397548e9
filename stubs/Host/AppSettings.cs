// Stand-in for the host's application settings: read from settings.json in the data folder,
// changed with Set, and published to every subscriber as a new snapshot.
using System.IO;
using System.Text.Json;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly Dictionary<string, object> _values = [];
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = [];

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = dataDir;
            var file = Path.Combine(dataDir, "settings.json");
            if (File.Exists(file))
                foreach (var p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
                    _values[p.Name] = p.Value.Clone();
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_values)
                return new Snapshot(new Dictionary<string, object>(_values), _dataDir);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string scope, bool refresh) => GetSnapshot();

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (_subscribers)
                _subscribers.Add(onChanged);
            return new Subscription(() => { lock (_subscribers) _subscribers.Remove(onChanged); });
        }

        public void Set(string key, object value)
        {
            lock (_values)
                _values[key] = value;
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_subscribers)
                subscribers = [.. _subscribers];
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
                subscriber(snapshot);
        }

        private sealed class Snapshot(Dictionary<string, object> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.GetValueOrDefault(key) switch
            {
                null => default,
                JsonElement json => json.Deserialize<T>(),
                var value => (T)value,
            };

            public string DataDir() => dataDir;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
