/*
 * Registers a Google Calendar timeline with the host and converts calendar events into timeline
 * activities. The plugin constructor registers the timeline type, its timeline and entity
 * factories, and the source type, and wires up the day-view loader, add-timeline view-model
 * factory and activity fetcher under the shared type name. The configurator supplies those
 * dependencies as container services. The importer asks the calendar service for events in a
 * range, makes one group per returned calendar and one activity per kept event, clipped to that
 * range.
 */
using System;
using System.Drawing;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;
using Color = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;
    
    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Waits synchronously on the service task via Result, then flattens every calendar's events
    /// into one array; groups and activities come from the caller's factories, so the caller
    /// decides their concrete type.
    /// </summary>
    public Activity[] GetEvents(string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(a =>
            {
                var group = createGroup();
                group.DisplayName = a.Title;
                group.DisplayKey = group.DisplayName;
                // The day-start shift is read from a fresh settings snapshot for each calendar and
                // used to turn from and to into start dates for the all-day test.
                var dayShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                group.SourceId = a.Id;
                group.Color = a.Color;
                // Timed events always pass; an all-day event is kept only when its unshifted start
                // is on or before from's start date and its end is on or after to's start date, so
                // it covers the whole requested range.
                return a.CalendarEvents
                    .Where(a => a.IsAllDay == false
                                || (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime)
                                <= from.AsStartDate(dayShift)
                                && DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime)
                                >= to.AsStartDate(dayShift)))
                    .Select(a =>
                    {
                        var activity = createActivity();
                        // Prefixing the group id keeps event ids from different calendars apart
                        // within one timeline.
                        activity.SourceId = $"{group.GroupId}:{a.Id}";
                        activity.DisplayName = a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})");
                        activity.Group = group;
                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, a.Description);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, a.Description);
                        if (a.IsAllDay == false)
                        {
                            // Timed events are clipped to the range: an event from 9:00 to 11:00
                            // queried with from 10:00 and to 12:00 becomes 10:00 to 11:00.
                            activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                            activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                            return activity;
                        }
                        // All-day events fill the whole requested range and are marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                        return activity;
                    });
            })
            .ToArray();
    }
}

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Source and timeline type names share one value, so the same key links the source type to its
    /// loader, fetcher and view-model factory.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    
    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // Multiple instances are allowed, so a user can add more than one timeline of this type.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey)).WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each new timeline takes its display name from the timeline type's default.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "", timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayNameKey), 8).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
    }
}

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // One service instance, built from the plugin's content directory, is shared by every
        // consumer.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so every resolve yields a fresh view model for the add-timeline wizard.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
