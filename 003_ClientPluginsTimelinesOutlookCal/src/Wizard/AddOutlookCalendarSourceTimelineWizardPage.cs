using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// The Outlook source on the host's add-timeline wizard; its page is the view model's "add-source-wizard" view.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineWizardPage : SourceType
    {
        public AddOutlookCalendarSourceTimelineWizardPage()
            : base(OutlookCalendarHistoryLog.SourceTypeName, () => Translation.Current["Outlook"], 8)
        {
            WithHelpTopic(WebTopics.HelpAddOutlookTimeline);
        }
    }
}
