namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarHistoryLog
    {
        /// <summary>Source type of the timelines that the Outlook wizard creates.</summary>
        public const string SourceTypeName = "OutlookSource";
    }
}
