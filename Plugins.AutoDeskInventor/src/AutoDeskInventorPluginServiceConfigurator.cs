/*
 * Registers InventorRetriever as the single shared IDocumentRetreiver in the dependency injection
 * container.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.AutoDeskInventor
{
    public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
        }
    }
}
