using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Represents an automatic jump list destination with its source file timestamp.
/// </summary>
public class AutomaticDestinationWithTimestamp
{
    /// <summary>
    /// Gets the automatic jump list destination.
    /// </summary>
    public AutomaticDestination AutomaticDestination { get; }

    /// <summary>
    /// Gets the timestamp of the source file.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AutomaticDestinationWithTimestamp"/> class.
    /// </summary>
    /// <param name="automaticDestination">The automatic jump list destination.</param>
    /// <param name="timestamp">The timestamp of the source file.</param>
    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        // Both values are stored as given, with no null check on the destination and no conversion
        // of the timestamp's DateTimeKind.
        AutomaticDestination = automaticDestination;
        Timestamp = timestamp;
    }
}
