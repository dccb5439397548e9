// Stand-in for the host members that the custom-title plugin calls: the document cache,
// the IO retry helper, the LRU cache and ObjectExtensions.IsNull.
using System.IO;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class DocumentCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly DateTime created = DateTime.UtcNow;
        private readonly string? processName;
        private readonly string? windowTitle;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            processName = application.ProcessName;
            windowTitle = application.WindowTitle;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => DateTime.UtcNow - created < MaxAge;

        public bool IsMatch(ApplicationInfo application) =>
            application.ProcessName == processName && application.WindowTitle == windowTitle;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int tries = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < tries)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        // Null, or the default of a value type (such as a tuple of nulls).
        public static bool IsNull<T>(this T value) => value is null || EqualityComparer<T>.Default.Equals(value, default!);
    }

    public class LruCache<TKey, TValue>
    {
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> items = new();
        private readonly int maxItems;
        private readonly TimeSpan maximumAge;

        public LruCache(int maxItems, TimeSpan maximumAge)
        {
            this.maxItems = maxItems;
            this.maximumAge = maximumAge;
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            lock (items)
            {
                var node = Find(key);
                if (node is null)
                    return default;
                items.Remove(node);
                if (DateTime.UtcNow - node.Value.Added > maximumAge)
                    return default;
                items.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (items)
            {
                var node = Find(key);
                if (node is not null)
                    items.Remove(node);
                items.AddFirst((key, value, DateTime.UtcNow));
                if (items.Count > maxItems)
                    items.RemoveLast();
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime Added)>? Find(TKey key)
        {
            for (var node = items.First; node is not null; node = node.Next)
                if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    return node;
            return null;
        }
    }
}
