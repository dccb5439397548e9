namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// An Outlook calendar that a timeline imports.
    /// </summary>
    public class OutlookCalendar
    {
        /// <summary>Display name or path of the calendar folder.</summary>
        public string Name { get; set; }

        /// <summary>Identifier of the calendar folder.</summary>
        public string OutlookCalendarId { get; set; }

        /// <summary>Colour of the calendar's default group.</summary>
        public int Color { get; set; }
    }
}
