// Stand-in for the host's source side: source types, day-view loaders, activity fetchers and the
// add-timeline wizards that timeline plugins register, and the host services they are handed.
using System.Text;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;
        public int Order { get; } = order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDisplayName { get; } = getDisplayName;
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel);
    }

    /// <summary>The host's source types and what each timeline type loads and fetches with.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public List<SourceType> SourceTypes { get; } = [];
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = [];
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = [];
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = [];

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel)
            => AddTimelineViewModelFactories[timelineTypeName] = createViewModel;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Expanded,
        Collapsed,
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The timeline's activities of the days startDate to endDate (day numbers, see WindowsDayStartShiftHelper).</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host has no translations here: every text is its key.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/exchange";
        public const string HelpAddGoogleTimeline = "help/timelines/google";
        public const string HelpAddOutlookTimeline = "help/timelines/outlook";
        public const string AuthenticationIssues = "help/timelines/authentication-issues";
    }

    public static class Constants
    {
        public const string Exchange_32 = "Images/Exchange_32.png";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => new Finkit.ManicTime.Common.Translator().GetTranslation(key);
    }
}

namespace Finkit.ManicTime.Common.Paths
{
    public static class ManicTimePaths
    {
        public const string ExchangeCalendarTimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's password store: protects and recovers the passwords that timelines keep.</summary>
    public interface IPE
    {
        string Decrypt(string encryptedPassword);
    }

    /// <summary>Stand-in: keeps passwords Base64-encoded (UTF-8); it hides them from a glance, nothing more.</summary>
    public class PasswordStore : IPE
    {
        public string Decrypt(string encryptedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Stand-in: the host keeps a saved timeline as it is and gives it a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            return Task.FromResult(timeline);
        }
    }
}
