using System.Xml.Serialization;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Represents an Outlook calendar folder that can be tracked.
    /// </summary>
    public class OutlookCalendarFolder
    {
        /// <summary>Display name or path of the folder.</summary>
        public string Name { get; set; }

        /// <summary>Identifier of the folder.</summary>
        public string Id { get; set; }
    }
}
