using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.Logging;
using Host;
using Microsoft.AspNetCore.Builder;
using Servers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>A fresh data folder, application-data folder and log for each test, and the plugins loaded as the host loads them.</summary>
public abstract class HostFixture : IDisposable
{
    protected readonly string DataDir = Directory.CreateTempSubdirectory("host-data").FullName;
    protected readonly string AppDataDir = Directory.CreateTempSubdirectory("app-data").FullName;
    protected readonly StringWriter Log = new();
    private PluginLoader _loader;
    private WebApplication _server;

    protected HostFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataDir);
        ApplicationLog.Output = Log;
    }

    protected PluginLoader Loader => _loader ??= PluginLoader.Load(AppContext.BaseDirectory, DataDir);

    /// <summary>Starts the stand-in servers on a data file, on a free loopback port; answers their address.</summary>
    protected string StartServers(string dataFile, string scheme = "http")
    {
        _server = StandInServers.Build(dataFile, ["--urls", $"{scheme}://127.0.0.1:0"]);
        _server.StartAsync().Wait();
        return _server.Urls.First();
    }

    public virtual void Dispose()
    {
        _server?.DisposeAsync().AsTask().Wait();
        _loader?.Dispose();
        ApplicationLog.Output = Console.Error;
    }
}
