using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Puts the Outlook source on the host's add-timeline wizard; its page is the view model's "add-source-wizard" view.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineWizardPage
    {
        public AddOutlookCalendarSourceTimelineWizardPage(ITranslator translator, ISourceTypeRegistry sourceTypeRegistry)
        {
            sourceTypeRegistry.RegisterSourceType(new SourceType(OutlookCalendarHistoryLog.SourceTypeName, () => translator.GetTranslation("AddOutlookCalendarTimeline"), 8).WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        }
    }
}
