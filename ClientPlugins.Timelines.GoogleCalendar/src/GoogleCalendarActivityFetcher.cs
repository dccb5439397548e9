/*
 * Yields a calendar timeline's activities one day at a time, walking from endDate back to
 * startDate and asking the importer for each day's events. Day bounds come from the day-start
 * shift, read once from a settings snapshot per enumeration. Within each day, events are yielded
 * latest end first, so the sequence runs newest to oldest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

[SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global")]
public class GoogleCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GoogleCalendarImporter _googleCalendarImporter;
	private readonly GlobalAppSettings _globalAppSettings;

	public GoogleCalendarActivityFetcher(
		ITimelineEntityFactory timelineEntityFactory,
		GoogleCalendarImporter googleCalendarImporter,
		GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_googleCalendarImporter = googleCalendarImporter;
		_globalAppSettings = globalAppSettings;
	}

	public IEnumerable<Activity> Enumerate(
		Timeline timeline,
		int startDate,
		int endDate,
		string query,
		DefaultNodeBehavior defaultNodeBehavior)
	{
		// The method is an iterator, so this cast, and its InvalidCastException for any other
		// timeline type, happens on the first MoveNext and not when Enumerate is called.
		var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

		var dayStartShift = _globalAppSettings
			.GetSnapshot()
			.GetDayStartShift();

		// Counts down: startDate 3 and endDate 5 give days 5, 4, 3. If startDate exceeds endDate,
		// nothing is yielded.
		for (var day = endDate; day >= startDate; day--)
		{
			// Each delegate creates a Group or Activity tied to this timeline, and the day's range
			// is shifted by the configured day start.
			var events = _googleCalendarImporter.GetEvents(
				googleCalendarTimeline.TimelineKey,
				() => _timelineEntityFactory.Create<Group>(timeline),
				() => _timelineEntityFactory.Create<Activity>(timeline),
				googleCalendarTimeline.CalendarsToShow,
				day.AsStartDateTime(dayStartShift),
				day.AsEndDateTime(dayStartShift));

			// ManicTime expects descending order of activities here
			foreach (var activity in events.OrderByDescending(a => a.EndTime))
			{
				yield return activity;
			}
		}
	}
}
