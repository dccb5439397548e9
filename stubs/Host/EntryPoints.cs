// Stand-in for the host's timeline entry points: the global plugin collection that an
// ITimelinePluginEntryPoint registers into, the view-model provider, client-side import and the
// host parts that an entry point may register.
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.ActionAssistant;
using Finkit.ManicTime.Plugins.Events;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelinePluginEntryPoint
    {
        void Run(IGlobalPluginCollection plugins);
    }

    public interface IGlobalPluginCollection
    {
        void Register<T>() where T : class;

        void Register<TService, TImplementation>() where TService : class where TImplementation : TService;

        T Get<T>() where T : class;
    }

    /// <summary>The host's global plugins: each registered type is created once, from the host's services.</summary>
    public class GlobalPluginCollection(IServiceProvider services) : IGlobalPluginCollection
    {
        private readonly List<(Type Service, Lazy<object> Instance)> _registered = [];

        public IEnumerable<string> RegisteredNames => _registered.Select(r => r.Service.Name);

        public void Register<T>() where T : class => Register<T, T>();

        public void Register<TService, TImplementation>() where TService : class where TImplementation : TService
            => _registered.Add((typeof(TService), new Lazy<object>(() => ActivatorUtilities.CreateInstance<TImplementation>(services))));

        public T Get<T>() where T : class
            => GetAll<T>().FirstOrDefault() ?? ActivatorUtilities.GetServiceOrCreateInstance<T>(services);

        /// <summary>Creates what is registered and not yet created, as the host does when it starts.</summary>
        public void CreateAll()
        {
            foreach (var (_, instance) in _registered)
                _ = instance.Value;
        }

        public IEnumerable<T> GetAll<T>() => _registered.Where(r => r.Service == typeof(T)).Select(r => (T)r.Instance.Value);
    }
}

namespace Finkit.ManicTime.Plugins.Wpf
{
    public class TimelineViewModelContext
    {
        public string ActiveView { get; init; }
        public Timeline Timeline { get; init; }
        public ITimelineFactory TimelineFactory { get; init; }
        public ITimelineEntityFactory TimelineEntityFactory { get; init; }
        public IServiceProvider ScopeHost { get; init; }
    }

    public interface ITimelineViewModelProvider
    {
        void Register<TTimeline>(Func<TimelineViewModelContext, object> createViewModel) where TTimeline : Timeline;
    }

    /// <summary>The host's views of timelines: a view model by timeline class and view name.</summary>
    public class TimelineViewModelProvider(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, IServiceProvider services)
        : ITimelineViewModelProvider
    {
        public Dictionary<Type, Func<TimelineViewModelContext, object>> Factories { get; } = [];

        public void Register<TTimeline>(Func<TimelineViewModelContext, object> createViewModel) where TTimeline : Timeline
            => Factories[typeof(TTimeline)] = createViewModel;

        public object CreateViewModel(Type timelineClass, string activeView, Timeline timeline) => Factories[timelineClass](new TimelineViewModelContext
        {
            ActiveView = activeView,
            Timeline = timeline,
            TimelineFactory = timelineFactory,
            TimelineEntityFactory = timelineEntityFactory,
            ScopeHost = services,
        });
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    /// <summary>A timeline whose events the client imports itself (see TimelineImportFactory).</summary>
    public interface ITimelineWithClientImport
    {
    }

    /// <summary>Imports the events of timelines whose source type it supports; the host calls the
    /// derived class's GetImportedEvents(Timeline, DateTimeOffset, DateTimeOffset).</summary>
    public abstract class TimelineImportFactory
    {
        public bool Supports(string sourceTypeName) => OnSupports(sourceTypeName);

        protected abstract bool OnSupports(string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Plugins.ActionAssistant
{
    public interface IActionContext
    {
    }

    public interface ITimeOfDayActionContextProvider
    {
        IList<IActionContext> ActionContexts { get; set; }
    }

    /// <summary>The host part that offers a timeline's action contexts for a time of day; nothing here asks it.</summary>
    public class TimeOfDayActionContextProviderPluginLoader<TTimeline> where TTimeline : ITimeOfDayActionContextProvider
    {
    }
}

namespace Finkit.ManicTime.Plugins.Cache
{
    /// <summary>The host part that clears a source timeline's cached events when it changes; there is no cache here.</summary>
    public class SourceTimelineCacheClearerPluginLoader<TTimeline> where TTimeline : Timeline
    {
    }
}

namespace Finkit.ManicTime.Plugins.ClientIntegration
{
    /// <summary>The host part that lays out overlapping events; the day view here lists them as they are.</summary>
    public class OverlappingEventsProcessor
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public interface IActivityService
    {
    }

    public class ActivityService : IActivityService
    {
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public enum SettingsScope
    {
        Local,
    }

    public class DynamicSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        public TimeSpan GetDayStartShift() => snapshot.GetDayStartShift();
    }

    public class AppSettingsProvider(GlobalAppSettings globalAppSettings)
    {
        public Task<T> Fetch<T>(SettingsScope scope) where T : DynamicSettings
            => Task.FromResult((T)new DynamicSettings(globalAppSettings.GetSnapshot()));
    }
}
