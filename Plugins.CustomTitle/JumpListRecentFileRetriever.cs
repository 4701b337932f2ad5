using System.Diagnostics;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Looks a document's full path up in the user's automatic jump lists: the newest entry whose file name
/// is the document group, in the lists that changed since the asking process started.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _destinations = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>The newest matching entry's path when that file exists (else null), and whether any entry matched.</summary>
    public (string Path, bool HasJumpListFileEntry) GetRecentFilePathDocument(string docGroupName, int processId)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        if (!Directory.Exists(directory))
            return (null, false);
        var processStart = ProcessStartTimeUtc(processId);
        var newest = new DirectoryInfo(directory).GetFiles("*.automaticDestinations-ms")
            .Where(f => f.LastWriteTimeUtc >= processStart)
            .SelectMany(f => Read(f)?.DestListEntries ?? [])
            .Where(e => string.Equals(Path.GetFileName(e.Path), docGroupName, StringComparison.OrdinalIgnoreCase))
            .MaxBy(e => e.LastModified);
        if (newest == null)
            return (null, false);
        return (File.Exists(newest.Path) ? newest.Path : null, true);
    }

    private AutomaticDestination Read(FileInfo file)
    {
        if (_destinations.TryGetValue(file.FullName, out var known) && known.Timestamp == file.LastWriteTimeUtc)
            return known.AutomaticDestination;
        try
        {
            var destination = new AutomaticDestination(file.FullName);
            _destinations[file.FullName] = new AutomaticDestinationWithTimestamp(destination, file.LastWriteTimeUtc);
            return destination;
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError("Jump list '" + file.FullName + "' could not be read", e);
            return null;
        }
    }

    private static DateTime ProcessStartTimeUtc(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception)
        {
            // A process that is gone: every list may hold its document.
            return DateTime.MinValue;
        }
    }
}
