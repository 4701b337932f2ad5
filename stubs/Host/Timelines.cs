// Stand-in for the host: the timeline model, the registries plug-ins register their timeline and source
// types with, and the factories the host builds timelines and their entities through.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>What the host keeps of a group or activity from a timeline's source.</summary>
    public abstract class TimelineEntity
    {
        public string SourceId { get; set; }
    }

    public enum DefaultNodeBehavior
    {
        Collapsed,
        Expanded
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }

        /// <summary>The group's id: its source id.</summary>
        public string GroupId => SourceId;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }

    /// <summary>An activity of a timeline whose activities each belong to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : TimelineEntity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    /// <summary>A kind of timeline a plug-in adds; Key is what its factories and source type are registered under.</summary>
    public class TimelineType
    {
        private readonly Func<string> _getName;

        public string Spec { get; }
        public string Key { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType(string spec, string key, Func<string> getName)
        {
            Spec = spec;
            Key = key;
            _getName = getName;
        }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => _getName();
    }

    /// <summary>A timeline: its type, its settings, and the typed properties its plug-in keeps.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Guid Key { get; } = Guid.NewGuid();
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string timelineTypeKey, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(string timelineTypeKey, Func<TimelineEntity> createEntity);
    }

    public interface ITimelineFactory
    {
        /// <summary>A new timeline from the factory registered under the key.</summary>
        Timeline Create(string timelineTypeKey, string sourceName);
    }

    public interface ITimelineEntityFactory
    {
        /// <summary>A new T from the entity factory registered for the timeline's type when it makes a T, else a plain T.</summary>
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The timeline's activities on the days startDate to endDate (day numbers, DateOnly.DayNumber).</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, IEnumerable<Folder> folders, object timestamp)
        {
            Activities = activities.ToArray();
            Folders = folders.ToArray();
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public enum SourceTypeWizardIndex
    {
        Local,
        Online
    }

    /// <summary>A source of timelines that the user can add through a wizard.</summary>
    public class SourceType
    {
        public SourceType(string key, Func<string> getTitle, SourceTypeWizardIndex wizardIndex)
        {
            Key = key;
            GetTitle = getTitle;
            WizardIndex = wizardIndex;
        }

        public string Key { get; }
        public Func<string> GetTitle { get; }
        public SourceTypeWizardIndex WizardIndex { get; }
        public string HelpTopic { get; private set; }
        public ResourcePath Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(ResourcePath icon32Path)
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

        void RegisterActivityFetcher(string sourceTypeKey, IActivityFetcher activityFetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeKey, Func<WizardModel<TimelineEditorWizardState>> createViewModel);

        void RegisterDayViewLoader(string sourceTypeKey, IDayViewLoader dayViewLoader);
    }

    /// <summary>The host's registries and factories in one: what plug-ins register, and the lookups the host makes.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory, ISourceTypeRegistry
    {
        private readonly ConcurrentDictionary<string, TimelineType> _timelineTypes = new();
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<TimelineEntity>> _entityFactories = new();
        private readonly ConcurrentDictionary<string, SourceType> _sourceTypes = new();
        private readonly ConcurrentDictionary<string, IActivityFetcher> _activityFetchers = new();
        private readonly ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> _addTimelineViewModelFactories = new();
        private readonly ConcurrentDictionary<string, IDayViewLoader> _dayViewLoaders = new();

        public void RegisterTimeline(TimelineType timelineType) => _timelineTypes[timelineType.Key] = timelineType;

        public void RegisterTimelineFactory(string timelineTypeKey, Func<Timeline> createTimeline) => _timelineFactories[timelineTypeKey] = createTimeline;

        public void RegisterTimelineEntityFactory(string timelineTypeKey, Func<TimelineEntity> createEntity) => _entityFactories[timelineTypeKey] = createEntity;

        public void RegisterSourceType(SourceType sourceType) => _sourceTypes[sourceType.Key] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeKey, IActivityFetcher activityFetcher) => _activityFetchers[sourceTypeKey] = activityFetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeKey, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            _addTimelineViewModelFactories[sourceTypeKey] = createViewModel;

        public void RegisterDayViewLoader(string sourceTypeKey, IDayViewLoader dayViewLoader) => _dayViewLoaders[sourceTypeKey] = dayViewLoader;

        public Timeline Create(string timelineTypeKey, string sourceName) =>
            _timelineFactories.TryGetValue(timelineTypeKey, out var create)
                ? create()
                : throw new KeyNotFoundException($"No timeline factory is registered under '{timelineTypeKey}'.");

        public T Create<T>(Timeline timeline) where T : TimelineEntity, new() =>
            _entityFactories.TryGetValue(timeline.TimelineType.Key, out var create) && create() is T entity ? entity : new T();

        public IActivityFetcher GetActivityFetcher(Timeline timeline) => Lookup(_activityFetchers, timeline, "activity fetcher");

        public IDayViewLoader GetDayViewLoader(Timeline timeline) => Lookup(_dayViewLoaders, timeline, "day-view loader");

        private static T Lookup<T>(ConcurrentDictionary<string, T> registered, Timeline timeline, string what) =>
            registered.TryGetValue(timeline.TimelineType.Key, out var found)
                ? found
                : throw new KeyNotFoundException($"No {what} is registered under '{timeline.TimelineType.Key}'.");
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>A path to a resource in a plug-in's assembly, such as resource://Assembly/Resources/Icon.png.</summary>
    public record ResourcePath(string Path)
    {
        public static explicit operator ResourcePath(string path) => new(path);
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host's translations are not part of the stand-in: it answers the key.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}
