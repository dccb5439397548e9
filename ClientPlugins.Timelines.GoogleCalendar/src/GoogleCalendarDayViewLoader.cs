/*
 * Loads calendar events for a day view inside a delegate queued through ThreadHelper, so BeginLoad
 * itself does no fetching. Each timeline is reported through its own onLoadComplete call, not one
 * call for all. A failure on one timeline reports it with a null result and the exception, then
 * the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

[SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global")]
public class GoogleCalendarDayViewLoader : IDayViewLoader
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GoogleCalendarImporter _googleCalendarImporter;

	public GoogleCalendarDayViewLoader(
		ITimelineEntityFactory timelineEntityFactory,
		GoogleCalendarImporter googleCalendarImporter)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_googleCalendarImporter = googleCalendarImporter;
	}

	public void BeginLoad(
		Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps,
		DateTime fromLocalTime, DateTime toLocalTime,
		Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		ThreadHelper.QueueUserWorkItem(() =>
		{
			try
			{
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					try
					{
						var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

						var events = _googleCalendarImporter.GetEvents(
							googleCalendarTimeline.TimelineKey,
							() => _timelineEntityFactory.Create<Group>(timeline),
							() => _timelineEntityFactory.Create<Activity>(timeline),
							googleCalendarTimeline.CalendarsToShow,
							fromLocalTime,
							toLocalTime);

						// Wraps this timeline alone in a one-entry dictionary. If onLoadComplete
						// throws here, the catch below reports the same timeline again, with a
						// null result.
						onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => new DayViewLoadResult(events, [], null)),
							null);
					}
					catch (Exception e)
					{
						// If this callback throws, the exception escapes the loop to the outer
						// catch, so the remaining timelines are not loaded.
						onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null), e);
					}
				}
			}
			catch (Exception e)
			{
				// Reports every timeline, including any already delivered, with a null result and
				// the exception.
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), e);
			}
		});
	}
}
