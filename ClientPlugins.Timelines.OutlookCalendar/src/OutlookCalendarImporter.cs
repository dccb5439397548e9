/*
 * Reads appointments from an already running or newly started Outlook through late-bound COM calls
 * and turns them into activities, and separately lists the calendar folders found in Outlook's
 * folder tree. GetEvents first builds one group per Outlook category into an OutlookGroups list.
 * For each requested calendar it then restricts the items to the from–to window, walks them with
 * GetFirst/GetNext, and clips each kept item to that window. GetAllCalendarFolders hands the root
 * folders to the recursive GetAllFolders. Every member access goes through InvokeHelper, and COM
 * objects are released with Marshal.ReleaseComObject once they are no longer needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for appointments that overlap from–to across the given calendars,
        /// filling instances supplied by getNewGroup and getNewActivity. When useCategories is
        /// true, an item's first category picks one of the category groups, falling back to its
        /// calendar's default group. When it is false, each calendar gets one group per subject,
        /// matched case-insensitively.
        /// </summary>
        public static Activity[] GetEvents(
            IList<ClientPlugins.Timelines.OutlookCalendar.OutlookCalendar> outlookCalendars,
            bool useCategories,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally can release whatever Outlook instance was
            // obtained, even when a later call throws.
            object? objOutlookApp = null;
            try
            {
                try
                {
                    try
                    {
                        objOutlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex) when (ex.Message.Contains("COMException from HRESULT: 0x800401E3"))
                    {
                        // A FileNotFoundException carrying that HRESULT text is logged and the
                        // attach is retried once; a COMException from the retry falls through to
                        // the outer catch.
                        ApplicationLog.WriteError(ex);
                        objOutlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // When attaching fails with a COMException, a new Outlook instance is created
                    // from its ProgID instead.
                    objOutlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
                }

                var outlookNamespace = InvokeHelper(objOutlookApp!, "GetNamespace", BindingFlags.InvokeMethod, ["MAPI"])!;
                var activities = new List<Activity>();
                var allGroups = new OutlookGroups();
                // Session is used below only for GetFolderFromID lookups.
                var session = InvokeHelper(objOutlookApp!, "Session", BindingFlags.GetProperty, [])!;
                IEnumerable? outlookCategories = null;
                // Category loading is best-effort: a COMException keeps the categories read so
                // far, and items whose categories are missing from the list then fall back to the
                // default group.
                try
                {
                    outlookCategories = (IEnumerable)InvokeHelper(outlookNamespace, "Categories", BindingFlags.GetProperty, [])!;
                    foreach (var c in outlookCategories)
                    {
                        var category = getNewGroup();
                        category.DisplayName = InvokeHelper(c, "Name", BindingFlags.GetProperty, [])!.ToString()!;
                        category.DisplayKey = category.DisplayName;
                        category.SourceId = category.DisplayName;
                        // A color index outside 0–25 makes MapOutlookColorToColor throw
                        // ArgumentOutOfRangeException, which this catch does not handle.
                        category.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeHelper(c, "Color", BindingFlags.GetProperty, [])!);
                        allGroups.Add(category);
                    }

                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException)
                {
                }

                // The filter keeps appointments that start before to and end after from, which
                // means any overlap with the window. The dates are written with the current
                // culture's general "g" pattern.
                string dateFilter = @"[MessageClass] = ""IPM.Appointment"" AND ";
                dateFilter += ("[Start] < \"" + to.ToString("g") + "\" AND ");
                dateFilter += ("[End] > \"" + from.ToString("g") + "\" ");

                foreach (var outlookCal in outlookCalendars)
                {
                    // A calendar without an id has its folder read from the namespace by a method
                    // name resolved at run time and a constant argument; otherwise the folder is
                    // looked up by entry id through the session.
                    var folder = outlookCal.OutlookCalendarId == null
                        ? InvokeHelper(outlookNamespace,
                            StringResolver.GetString(21458),
                            BindingFlags.InvokeMethod,
                            [ConstantPool.GetInt(76)])!
                        : InvokeHelper(session,
                            "GetFolderFromID",
                            BindingFlags.InvokeMethod,
                            [outlookCal.OutlookCalendarId])!;
                    var calendarItems = InvokeHelper(folder, "Items", BindingFlags.InvokeMethod, null)!;
                    // Two calls whose member names are resolved at run time are applied to the
                    // item collection before Restrict builds the filtered view from it.
                    InvokeHelper(calendarItems,
                        StringResolver.GetString(21275),
                        BindingFlags.InvokeMethod,
                        [StringResolver.GetString(21264), false]);
                    InvokeHelper(calendarItems, StringResolver.GetString(21256), BindingFlags.SetProperty, [true]);
                    var outlookItems = InvokeHelper(calendarItems,
                        "Restrict",
                        BindingFlags.InvokeMethod,
                        [dateFilter])!;
                    // GetNext returns null after the last item, and that null ends the loop below.
                    var ev = InvokeHelper(outlookItems, "GetFirst", BindingFlags.InvokeMethod, null);
                    // Created per calendar, so the same subject in two calendars produces two
                    // separate groups.
                    var groupsBySubject = new Dictionary<string, Group>();
                    // A fresh default group is made for each calendar and replaces the previous
                    // one in allGroups, so unmatched items land in their own calendar's group.
                    var defaultGroup = getNewGroup();
                    defaultGroup.DisplayName = outlookCal.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = outlookCal.OutlookCalendarId;
                    defaultGroup.Color = outlookCal.Color;
                    allGroups.SetDefaultGroup(defaultGroup);
                    while (ev is not null)
                    {
                        var start = (DateTime)InvokeHelper(ev, "Start", BindingFlags.GetProperty, null)!;
                        var end = (DateTime)InvokeHelper(ev, "End", BindingFlags.GetProperty, null)!;
                        bool allDayEvent = (bool)InvokeHelper(ev, "AllDayEvent", BindingFlags.GetProperty, null)!;
                        // Items are checked again after Restrict. A timed item must overlap
                        // from–to inclusively and have positive length, so a zero-length meeting
                        // is dropped. An all-day item is kept when its start, passed through
                        // FromUnshiftedDateTime, is not later than the day start of from under
                        // dayStartShift.
                        if (
                            (!allDayEvent &&
                             start <= to &&
                             end >= from &&
                             start < end) ||
                            (allDayEvent &&
                             !(DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift))))
                        {
                            string subject = InvokeHelper(ev, "Subject", BindingFlags.GetProperty, null)!.ToString()!;
                            string tooltipText = InvokeHelper(ev, StringResolver.GetString(21335), BindingFlags.GetProperty, null)!.ToString()!;
                            string location = InvokeHelper(ev, "Location", BindingFlags.GetProperty, null)!.ToString()!;
                            string sourceId = InvokeHelper(ev, StringResolver.GetString(21313), BindingFlags.GetProperty, null)!.ToString()!;
                            string body = InvokeHelper(ev, "Body", BindingFlags.GetProperty, null)!.ToString()!;
                            string categoriesString = InvokeHelper(ev, "Categories", BindingFlags.GetProperty, null)!.ToString()!;
                            var activity = getNewActivity();

                            // For example, subject "Standup" with location "Room 2" gives "Standup
                            // (Room 2)", and an empty location gives just "Standup".
                            activity.DisplayName = subject +
                                                (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");

                            if (useCategories)
                            {
                                // The raw Categories string is passed on as read; GetGroup looks
                                // only at its first semicolon-separated name.
                                activity.Group = allGroups.GetGroup(categoriesString);
                            }
                            else
                            {
                                var groupName = subject;
                                // Keys are lowercased, so "Standup" and "standup" share the group
                                // first created, and that group keeps the first subject's casing
                                // as its name.
                                if (!groupsBySubject.ContainsKey(groupName.ToLower()))
                                {
                                    var group = getNewGroup();
                                    group.DisplayName = groupName;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(groupName);
                                    group.SourceId = groupName;
                                    groupsBySubject.Add(groupName.ToLower(), group);
                                }

                                activity.Group = groupsBySubject[groupName.ToLower()];
                            }

                            // Combines the text read through the resolved property name with the
                            // body. Both present give "Location: " + text + newline + body. Only
                            // the text gives "Location: " + text, only the body gives the body,
                            // and neither gives "".
                            activity.TooltipDescription = !string.IsNullOrEmpty(tooltipText) || !string.IsNullOrEmpty(body)
                                ? (!string.IsNullOrEmpty(tooltipText)
                                    ? (!string.IsNullOrEmpty(body) ? "Location: " + tooltipText + Environment.NewLine + body : "Location: " + tooltipText)
                                    : body)
                                : "";
                            // Captured before the next two lines overwrite TooltipDescription,
                            // because both descriptions are derived from this interim combined
                            // text.
                            var details = activity.TooltipDescription;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);
                            activity.SourceId = sourceId;

                            if (allDayEvent)
                            {
                                // An all-day item is stretched over the whole requested window and
                                // marked inactive instead of using its own times.
                                activity.StartTime = new DateTimeOffset(from);
                                activity.EndTime = new DateTimeOffset(to);
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Clips the item to the window; for example, from 9:00 and to
                                // 17:00 with an item running 8:30–10:00 gives 9:00–10:00. The
                                // offset comes from the DateTime's Kind, so a local or unspecified
                                // value gets the local offset.
                                activity.StartTime = new DateTimeOffset(from > start ? from : start);
                                activity.EndTime = new DateTimeOffset(to < end ? to : end);
                            }

                            activities.Add(activity);
                        }

                        // Each item is released before the next one is fetched, whether or not it
                        // was kept.
                        Marshal.ReleaseComObject(ev);
                        ev = InvokeHelper(outlookItems, "GetNext", BindingFlags.InvokeMethod, null);
                    }

                    Marshal.ReleaseComObject(outlookItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(folder);
                }

                Marshal.ReleaseComObject(outlookNamespace);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (objOutlookApp != null)
                {
                    Marshal.ReleaseComObject(objOutlookApp);
                }
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates an instance rather than attaching to one. An
        /// unregistered ProgID throws InvalidOperationException with the not-installed message. The
        /// result lists calendar folders from every root folder.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object? objOutlookApp = null;
            try
            {
                Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                {
                    throw new InvalidOperationException(Resources.ErrorMessages.OutlookNotInstalled);
                }

                objOutlookApp = Activator.CreateInstance(outlookType)!;
                var outlookNamespace = InvokeHelper(objOutlookApp, "GetNamespace", BindingFlags.InvokeMethod, ["MAPI"])!;
                var rootFolders = InvokeHelper(outlookNamespace, "Folders", BindingFlags.GetProperty, [])!;
                List<OutlookCalendarFolder> folders = new();
                // Starts at depth 0 with an empty parent name, so top-level folder names appear
                // without a prefix.
                GetAllFolders(folders, "", rootFolders, 0);
                Marshal.ReleaseComObject(outlookNamespace);
                Marshal.ReleaseComObject(rootFolders);
                return folders;
            }
            finally
            {
                if (objOutlookApp != null)
                {
                    Marshal.ReleaseComObject(objOutlookApp);
                }
            }
        }

        /// <summary>
        /// Walks one Folders collection and recurses into it. A folder whose DefaultItemType is 1
        /// is added as a calendar. Calendar folders are searched at any depth, other folders only
        /// while depth is 0 or 1. For example, Store (depth 0), then Inbox (1), then Sub (2): Sub's
        /// children are read only if Sub is a calendar.
        /// </summary>
        private static void GetAllFolders(List<OutlookCalendarFolder> calendars, string parentName, object folders, int depth)
        {
            object? folder = InvokeHelper(folders, "GetFirst", BindingFlags.InvokeMethod, null);
            while (folder != null)
            {
                // Errors on a single folder are logged and the walk continues with its next
                // sibling.
                try
                {
                    int type = (int)InvokeHelper(folder, "DefaultItemType", BindingFlags.GetProperty, [])!;
                    object name = InvokeHelper(folder, "Name", BindingFlags.GetProperty, [])!;
                    object id = InvokeHelper(folder, "EntryID", BindingFlags.GetProperty, [])!;
                    if (type == 1)
                    {
                        // Names form a path such as "Mailbox / Calendar / Team"; Id is the
                        // folder's EntryID as a string.
                        calendars.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(parentName) ? name.ToString() : $"{parentName} / {(name == null ? null : name.ToString())}",
                            Id = id.ToString()
                        });
                    }

                    object subFolders = InvokeHelper(folder, "Folders", BindingFlags.GetProperty, [])!;
                    if (type == 1 || depth <= 1)
                    {
                        GetAllFolders(calendars, string.IsNullOrEmpty(parentName) ? name.ToString() : $"{parentName} / {(name == null ? null : name.ToString())}", subFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // The finally releases the current folder and advances even after an error, so
                    // one bad folder cannot stall the loop.
                    Marshal.ReleaseComObject(folder);
                    folder = InvokeHelper(folders, "GetNext", BindingFlags.InvokeMethod, null);
                }
            }
        }

        /// <summary>
        /// Late-bound member access through reflection. bindingAttr chooses between a method call,
        /// a property get and a property set, and the member's return value, which may be null, is
        /// passed back as is.
        /// </summary>
        private static object? InvokeHelper(object target, string name, BindingFlags bindingAttr, params object[]? args)
            => target.GetType().InvokeMember(name, bindingAttr, null, target, args);
    }
}
