// Stand-in for the host's plugin API: the marker of plugin classes and what a plugin is handed.
namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginSpec
    {
    }

    public class PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
    {
        public PluginSpec Spec { get; } = spec;

        /// <summary>The folder that the plugin's assembly was loaded from.</summary>
        public string AssemblyDir { get; } = assemblyDir;

        /// <summary>The plugin's own folder under the host's data folder.</summary>
        public string ContentDir { get; } = contentDir;
    }
}
