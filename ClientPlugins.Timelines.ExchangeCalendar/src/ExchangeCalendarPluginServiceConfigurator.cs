/*
 * Registers the plugin's services with the dependency injection container. All registrations
 * except the wizard view model are singletons, so Office365Authentication and the
 * Office365Credentials it takes in its constructor share one instance across the container.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        // Transient, so each resolution gets a new view model and no state carries over between
        // resolutions.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
    }
}
