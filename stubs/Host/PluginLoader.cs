// Stand-in for the host's plugin loader: it registers the host's services, runs each plugin's
// IServiceConfigurator, creates each [Plugin] class, and hands out what the plugins registered.
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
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

        public IServiceProvider Services => _services;

        public IReadOnlyList<IDocumentRetreiver> DocumentRetreivers { get; private set; } = [];

        /// <summary>Loads the plugin assemblies (Plugins.*.dll, ClientPlugins.*.dll) of a folder.</summary>
        public static PluginLoader Load(string pluginDir, string dataDir)
        {
            var loader = new PluginLoader();
            loader.LoadPlugins(pluginDir, dataDir);
            return loader;
        }

        private void LoadPlugins(string pluginDir, string dataDir)
        {
            var services = new ServiceCollection();
            services.AddSingleton(new GlobalAppSettings(dataDir));
            using var hostServices = services.BuildServiceProvider();

            var plugins = Directory.GetFiles(pluginDir, "*Plugins.*.dll")
                .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f)))
                .Select(a => (Types: LoadableTypes(a), Context: new PluginContext(
                    new PluginSpec(a.GetName().Name!),
                    Path.GetDirectoryName(a.Location)!,
                    Path.Combine(dataDir, "Plugins", a.GetName().Name!))))
                .ToArray();

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(t => Creatable(t) && typeof(IServiceConfigurator).IsAssignableFrom(t)))
                {
                    var configurator = (IServiceConfigurator)Create(hostServices, type, context);
                    configurator.ConfigureServices(services);
                    _loaded.Add($"configurator {type.FullName}");
                }

            _services = services.BuildServiceProvider();

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(t => Creatable(t) && t.IsDefined(typeof(PluginAttribute))))
                {
                    _plugins.Add(Create(_services, type, context));
                    _loaded.Add($"plugin {type.FullName}");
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

        /// <summary>What loaded and what it registered, a line each.</summary>
        public IEnumerable<string> Describe()
            => _loaded.Concat(DocumentRetreivers.Select(r =>
                $"document retriever {r.GetType().FullName} (call order {r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0})"));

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
