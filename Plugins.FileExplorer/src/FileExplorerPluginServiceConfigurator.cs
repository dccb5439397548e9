/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation in the given service
 * collection.
 */
namespace Plugins.FileExplorer
{
    using ManicTime;
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    using Microsoft.Extensions.DependencyInjection;

    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, one instance is created per container and reused for every request.
            _ = services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
