/*
 * Registers the Outlook calendar timeline type with the plugin host: its wizard page, import
 * factory, day-view loader, activity fetcher and timeline factory, all keyed by the same source
 * type name. It also maps the add-source wizard view to its view model and adds time-of-day action
 * context and overlapping-event support.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.ActionAssistant;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Cache;
using Finkit.ManicTime.Plugins.ClientIntegration;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Wpf;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Timers;
using Microsoft.Extensions.DependencyInjection;
using Timer = System.Timers.Timer;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    // ReSharper disable once UnusedType.Global
    public class OutlookCalendarPlugin : ITimelinePluginEntryPoint
    {
        /// <summary>
        /// Called by the host once at plugin load; every registration below must exist before any
        /// Outlook timeline is created or opened.
        /// </summary>
        void ITimelinePluginEntryPoint.Run(IGlobalPluginCollection plugins)
        {
            
            plugins.Register<SourceTimelineCacheClearerPluginLoader<OutlookCalendarTimeline>>();
            plugins.Register<AddOutlookCalendarSourceTimelineWizardPage>();
            plugins.Register<TimelineImportFactory, OutlookCalendarTimelineImportFactory>();
            // The same source type name keys the loader, the fetcher and the timeline factory, so
            // all three must stay in step with what the wizard stamps on new timelines.
            plugins.Get<ISourceTypeRegistry>().RegisterDayViewLoader(OutlookCalendarHistoryLog.SourceTypeName, plugins.Get<OutlookCalendarDayViewLoader>());
            plugins.Get<ISourceTypeRegistry>().RegisterActivityFetcher(OutlookCalendarHistoryLog.SourceTypeName, plugins.Get<OutlookCalendarActivityFetcher>());
            // The factory takes no arguments; the timeline's settings are filled in afterwards by
            // the wizard or by the host.
            plugins.Get<ITimelineTypeRegistry>().RegisterTimelineFactory(OutlookCalendarHistoryLog.SourceTypeName, () => new OutlookCalendarTimeline());
            
            // Only the "add-source-wizard" view is supported; asking for any other view of this
            // timeline type throws InvalidOperationException.
            plugins.Get<ITimelineViewModelProvider>().Register<OutlookCalendarTimeline>(ctx => ctx.ActiveView switch
            {
                "add-source-wizard" => new AddOutlookCalendarSourceTimelineViewModel(
                    ctx.TimelineFactory,
                    ctx.TimelineEntityFactory,
                    ctx.ScopeHost.GetRequiredService<GlobalAppSettings>())
                {
                    HelpTopic = WebTopics.HelpAddOutlookTimeline,
                    EditedTimeline = ctx.Timeline
                },
                _ => throw new InvalidOperationException("Unknown view was requested")
            });
            
            plugins.Register<TimeOfDayActionContextProviderPluginLoader<OutlookCalendarTimeline>>();
            
            plugins.Register<OverlappingEventsProcessor>();
        }
    }
}
