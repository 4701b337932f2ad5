// Stand-in for the host: the status-tracking types that application status providers implement.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        Closed,
        Private,
        OnClient
    }

    /// <summary>The foreground process the host asks about.</summary>
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Normal,
        High
    }

    public enum ApplicationStatusCacheOption
    {
        Cached,
        None
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }
}
