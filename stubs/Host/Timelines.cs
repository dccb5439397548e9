// Stand-in for the host's timeline model: timelines with their property bag, activities, groups,
// folders, and the registries and factories through which timeline plugins join the host.
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec spec, string typeName, Func<string> getName)
    {
        public PluginSpec Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline() { }

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; set; }
        public string TypeName { get; set; }
        public string GenericTypeName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName?.Invoke(this);
            set => _displayName = value;
        }

        /// <summary>The timeline's stored properties; values read from a timeline file are JSON elements.</summary>
        public Dictionary<string, object> Properties { get; } = [];

        public T GetPropertyValueOrDefault<T>(string key) => Properties.GetValueOrDefault(key) switch
        {
            null => default,
            JsonElement json => json.Deserialize<T>(),
            var value => (T)value,
        };

        /// <summary>Drops the keys that hold secrets the host does not store in plain text.</summary>
        public void TryClearSensitiveDetailsFromExtensionData()
        {
            foreach (var key in Properties.Keys.Where(k => k.Contains("password", StringComparison.OrdinalIgnoreCase)).ToArray())
                Properties.Remove(key);
        }
    }

    public class Timeline<TActivity, TGroup> : Timeline
        where TActivity : Activity
        where TGroup : Group
    {
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);

        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory);
    }

    /// <summary>The host's timeline types, timeline factories and entity factories.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _factories = [];
        private readonly List<(string TypeName, Type EntityType, Func<object> Create)> _entityFactories = [];

        public List<TimelineType> TimelineTypes { get; } = [];

        public IEnumerable<string> TimelineFactoryNames => _factories.Keys;

        public IEnumerable<string> EntityFactoryNames => _entityFactories.Select(f => $"{f.TypeName}: {f.EntityType.Name}");

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) => _factories[typeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory)
            => _entityFactories.Add((typeName, typeof(T), () => factory()));

        public Timeline Create(string typeName, string genericTypeName)
        {
            if (!_factories.TryGetValue(typeName, out var factory))
                throw new InvalidOperationException($"No timeline factory for '{typeName}'");
            var timeline = factory();
            timeline.TypeName ??= typeName;
            timeline.GenericTypeName ??= genericTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : new()
        {
            var registered = _entityFactories.LastOrDefault(f => f.TypeName == timeline.TypeName && typeof(T).IsAssignableFrom(f.EntityType));
            return registered.Create is null ? new T() : (T)registered.Create();
        }
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }

    public interface IReferencedEntity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Events
{
    public interface IEvent
    {
        DateTimeOffset StartTime { get; }
        DateTimeOffset EndTime { get; }
        string DisplayName { get; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : Finkit.ManicTime.Plugins.Events.IEvent
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to one group only.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public Guid GroupId { get; } = Guid.NewGuid();
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}
