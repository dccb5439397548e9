// Stand-in for the host's plugin loader: it registers the host's services, runs each plugin's
// IServiceConfigurator, creates each [Plugin] class, runs each timeline entry point and creates the
// global plugins it registered, and hands out what the plugins registered.
using System.IO;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Events;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Wpf;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Host
{
    public sealed class PluginLoader : IDisposable
    {
        private readonly List<string> _loaded = [];
        private readonly List<object> _plugins = [];
        private ServiceProvider _services;

        public IReadOnlyList<IDocumentRetreiver> DocumentRetreivers { get; private set; } = [];

        /// <summary>Loads the plugin assemblies of a folder: the Plugins.*.dll and ClientPlugins.*.dll that hold a
        /// configurator, a [Plugin] class or a timeline entry point.</summary>
        public static PluginLoader Load(string pluginDir, string dataDir)
        {
            var loader = new PluginLoader();
            loader.LoadPlugins(pluginDir, dataDir);
            return loader;
        }

        private void LoadPlugins(string pluginDir, string dataDir)
        {
            var services = new ServiceCollection();
            var timelineTypes = new TimelineTypeRegistry();
            services.AddSingleton(new GlobalAppSettings(dataDir));
            services.AddSingleton<ITimelineTypeRegistry>(timelineTypes);
            services.AddSingleton<ITimelineFactory>(timelineTypes);
            services.AddSingleton<ITimelineEntityFactory>(timelineTypes);
            services.AddSingleton<ISourceTypeRegistry, SourceTypeRegistry>();
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE, PasswordStore>();
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<AppSettingsProvider>();
            services.AddSingleton<IActivityService, ActivityService>();
            services.AddSingleton<ITimelineViewModelProvider>(sp => new TimelineViewModelProvider(timelineTypes, timelineTypes, sp));
            services.AddSingleton<IGlobalPluginCollection>(sp => new GlobalPluginCollection(sp));
            using var hostServices = services.BuildServiceProvider();

            var plugins = Directory.GetFiles(pluginDir, "*Plugins.*.dll")
                .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f)))
                .Select(a => (Assembly: a, Types: LoadableTypes(a)))
                .Where(p => p.Types.Any(t => IsConfigurator(t) || IsPluginClass(t) || IsEntryPoint(t)))
                .Select(p => (p.Types, Context: new PluginContext(
                    new PluginSpec(),
                    Path.GetDirectoryName(p.Assembly.Location)!,
                    Path.Combine(dataDir, "Plugins", p.Assembly.GetName().Name!))))
                .ToArray();

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(IsConfigurator))
                {
                    var configurator = (IServiceConfigurator)Create(hostServices, type, context);
                    configurator.ConfigureServices(services);
                    _loaded.Add($"configurator {type.FullName}");
                }

            _services = services.BuildServiceProvider();

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(IsPluginClass))
                {
                    _plugins.Add(Create(_services, type, context));
                    _loaded.Add($"plugin {type.FullName}");
                }

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(IsEntryPoint))
                {
                    ((ITimelinePluginEntryPoint)Create(_services, type, context)).Run(GlobalPlugins);
                    GlobalPlugins.CreateAll();
                    _loaded.Add($"entry point {type.FullName}");
                }

            DocumentRetreivers = _services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .ToArray();
        }

        /// <summary>Creates a plugin's class, handing it its PluginContext and a Func&lt;T&gt; where its constructor asks for one.</summary>
        private object Create(IServiceProvider services, Type type, PluginContext context)
        {
            var arguments = type.GetConstructors().SelectMany(c => c.GetParameters())
                .Select(p => p.ParameterType)
                .Distinct()
                .Select(t => t == typeof(PluginContext) ? context
                    : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>)
                        ? typeof(PluginLoader).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)!
                            .MakeGenericMethod(t.GetGenericArguments()[0]).Invoke(this, null)
                        : null)
                .Where(a => a != null)
                .ToArray();
            return ActivatorUtilities.CreateInstance(services, type, arguments!);
        }

        private Func<T> Factory<T>() where T : notnull => () => _services.GetRequiredService<T>();

        public GlobalAppSettings Settings => _services.GetRequiredService<GlobalAppSettings>();

        public TimelineTypeRegistry TimelineTypes => (TimelineTypeRegistry)_services.GetRequiredService<ITimelineTypeRegistry>();

        public SourceTypeRegistry SourceTypes => (SourceTypeRegistry)_services.GetRequiredService<ISourceTypeRegistry>();

        public GlobalPluginCollection GlobalPlugins => (GlobalPluginCollection)_services.GetRequiredService<IGlobalPluginCollection>();

        public TimelineViewModelProvider ViewModels => (TimelineViewModelProvider)_services.GetRequiredService<ITimelineViewModelProvider>();

        /// <summary>What loaded and what it registered, a line each.</summary>
        public IEnumerable<string> Describe()
            => _loaded
                .Concat(DocumentRetreivers.Select(r =>
                    $"document retriever {r.GetType().FullName} (call order {r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0})"))
                .Concat(TimelineTypes.TimelineTypes.Select(t => $"timeline type {t.TypeName}: {t.GetDefaultDisplayName()}"))
                .Concat(TimelineTypes.TimelineFactoryNames.Select(n => $"timeline factory {n}"))
                .Concat(TimelineTypes.EntityFactoryNames.Select(n => $"entity factory {n}"))
                .Concat(SourceTypes.SourceTypes.Select(t => $"source type {t.Name}: {t.GetDisplayName()}"))
                .Concat(SourceTypes.DayViewLoaders.Select(l => $"day-view loader {l.Key}: {l.Value.GetType().FullName}"))
                .Concat(SourceTypes.ActivityFetchers.Select(f => $"activity fetcher {f.Key}: {f.Value.GetType().FullName}"))
                .Concat(SourceTypes.AddTimelineViewModelFactories.Keys.Select(k => $"add-timeline wizard {k}"))
                .Concat(GlobalPlugins.RegisteredNames.Select(n => $"global plugin {n}"))
                .Concat(ViewModels.Factories.Keys.Select(t => $"timeline views {t.FullName}"));

        /// <summary>Reads a timeline file: {"type", "displayName", "sourceTypeName", "properties": {...}}. A property
        /// that names a public property of the timeline's class sets it; the others go into its property bag.</summary>
        public Timeline ReadTimeline(string path)
        {
            var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            var type = json.GetProperty("type").GetString()!;
            var timeline = TimelineTypes.Create(type, type);
            if (json.TryGetProperty("displayName", out var displayName))
                timeline.DisplayName = displayName.GetString();
            if (json.TryGetProperty("sourceTypeName", out var sourceTypeName))
                timeline.SourceTypeName = sourceTypeName.GetString();
            if (json.TryGetProperty("properties", out var properties))
                foreach (var property in properties.EnumerateObject())
                {
                    var member = timeline.GetType().GetProperties()
                        .Where(p => p.CanWrite && string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase))
                        .MaxBy(p => p.DeclaringType == timeline.GetType());
                    if (member is null)
                        timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString()
                            : property.Value.Clone();
                    else
                        member.SetValue(timeline, property.Value.Deserialize(member.PropertyType));
                }
            return timeline;
        }

        /// <summary>The day view of one day: the registered day-view loader of the timeline's type, from the start
        /// of the (shifted) day to its end; what it hands its callback first.</summary>
        public (DayViewLoadResult Result, Exception Error) LoadDay(Timeline timeline, DateOnly date)
        {
            var shift = Settings.GetSnapshot().GetDayStartShift();
            var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
            SourceTypes.DayViewLoaders[timeline.TypeName].BeginLoad(
                new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
                date.DayNumber.AsStartDateTime(shift),
                date.DayNumber.AsEndDateTime(shift),
                (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
            return done.Task.WaitAsync(TimeSpan.FromMinutes(2)).Result;
        }

        /// <summary>The activities of the days from to to, from the registered activity fetcher.</summary>
        public Activity[] FetchActivities(Timeline timeline, DateOnly from, DateOnly to)
            => SourceTypes.ActivityFetchers[timeline.TypeName].Enumerate(timeline, from.DayNumber, to.DayNumber, null, default).ToArray();

        /// <summary>The events of the days from to to that the import factory supporting the timeline's source type imports.</summary>
        public IList<IEvent> Import(Timeline timeline, DateOnly from, DateOnly to)
        {
            var factory = GlobalPlugins.GetAll<TimelineImportFactory>().First(f => f.Supports(timeline.SourceTypeName));
            var import = (Task<IList<IEvent>>)factory.GetType().GetMethod("GetImportedEvents")!.Invoke(factory,
                [timeline, new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue)), new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue))])!;
            return import.GetAwaiter().GetResult();
        }

        /// <summary>Asks the document retrievers in call order; one that throws is logged and passed over.</summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retreiver in DocumentRetreivers)
            {
                try
                {
                    var document = retreiver.GetDocument(application);
                    if (document != null)
                        return document;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError($"{retreiver.GetType().FullName} failed", ex);
                }
            }
            return null;
        }

        private static bool Creatable(Type type) => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters;

        private static bool IsConfigurator(Type type) => Creatable(type) && typeof(IServiceConfigurator).IsAssignableFrom(type);

        private static bool IsPluginClass(Type type) => Creatable(type) && type.IsDefined(typeof(PluginAttribute));

        private static bool IsEntryPoint(Type type) => Creatable(type) && typeof(ITimelinePluginEntryPoint).IsAssignableFrom(type);

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray()!;
            }
        }

        public void Dispose()
        {
            foreach (var plugin in _plugins.OfType<IDisposable>())
                plugin.Dispose();
            _services?.Dispose();
        }
    }
}
