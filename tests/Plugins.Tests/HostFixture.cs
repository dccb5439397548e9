using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.Logging;
using Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>A fresh data folder, application-data folder and log for each test, and the plugins loaded as the host loads them.</summary>
public abstract class HostFixture : IDisposable
{
    protected readonly string DataDir = Directory.CreateTempSubdirectory("host-data").FullName;
    protected readonly string AppDataDir = Directory.CreateTempSubdirectory("app-data").FullName;
    protected readonly StringWriter Log = new();
    private PluginLoader _loader;

    protected HostFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataDir);
        ApplicationLog.Output = Log;
    }

    protected PluginLoader Loader => _loader ??= PluginLoader.Load(AppContext.BaseDirectory, DataDir);

    public virtual void Dispose()
    {
        _loader?.Dispose();
        ApplicationLog.Output = Console.Error;
    }
}
