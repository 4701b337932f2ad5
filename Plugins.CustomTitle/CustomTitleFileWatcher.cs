/*
 * Watches one file path and raises Changed when that file is created, deleted, renamed or
 * modified. Both watchers sit on the grandparent directory and recurse into subdirectories: one
 * filtered to the file name, the other unfiltered and listening only for renames. Because of this,
 * renaming the containing directory to or from the file's directory also fires the event. Start
 * must be called to begin watching, and Start and Stop share lockObject.
 */
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

/// <summary>
/// Watches a custom title file (or simply its directory if the file doesn't currently exist)
/// and handles its changes. Also watches its parent directory to handle moving the directories.
/// </summary>
public class CustomTitleFileWatcher
{
    private readonly object lockObject = new object();
    /// <summary>
    /// Starting with an empty delegate lets Notify invoke it without a null check when there are no
    /// subscribers.
    /// </summary>
    private EventHandler changed = delegate { };
    private FileSystemWatcher? watcher;
    private FileSystemWatcher? parentWatcher;
    private readonly string watchedPath;
    private readonly string defaultFileName, defaultDirectory, groupDirectory;

    /// <summary>
    /// Fires when the watched file is changed.
    /// </summary>
    public event EventHandler Changed
    {
        add => changed += value;
        remove => changed -= value;
    }

    /// <summary>
    /// Initializes CustomTitleFileWatcher.
    /// </summary>
    public CustomTitleFileWatcher(string path)
    {
        watchedPath = path;
        defaultFileName = Path.GetFileName(path);
        defaultDirectory = Path.GetDirectoryName(path);
        // For a path such as C:\g\d\t.txt, defaultDirectory is C:\g\d and groupDirectory is C:\g,
        // so a rename of d itself is visible.
        groupDirectory = Path.GetDirectoryName(defaultDirectory);
    }

    /// <summary>
    /// Starts watching the file.
    /// </summary>
    public void Start()
    {
        lock (lockObject) {
            try {
                // Stop takes the same lock again, which Monitor allows, and disposes any earlier
                // watchers before new ones are made.
                Stop();
                watcher = new(groupDirectory, defaultFileName) {
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true
                };
                parentWatcher = new(groupDirectory) {
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true
                };
                parentWatcher.Renamed += ParentDirectory_Renamed;
                watcher.Deleted += File_EventHandler;
                watcher.Created += File_EventHandler;
                watcher.Renamed += File_EventHandler;
                watcher.Changed += File_EventHandler;
            } catch (Exception exception) {
                // Errors are logged instead of thrown, so the caller gets no exception from a
                // failed Start.
                ApplicationLog.WriteError(exception);
            }
        }
    }

    /// <summary>
    /// Stops watching the file.
    /// </summary>
    public void Stop()
    {
        lock (lockObject) {
            if (watcher != null) {
                watcher.EnableRaisingEvents = false;
                watcher.Deleted -= File_EventHandler;
                watcher.Created -= File_EventHandler;
                watcher.Renamed -= File_EventHandler;
                watcher.Changed -= File_EventHandler;
                watcher.Dispose();
                watcher = null;
            }
            if (parentWatcher != null) {
                parentWatcher.EnableRaisingEvents = false;
                parentWatcher.Renamed -= ParentDirectory_Renamed;
                parentWatcher.Dispose();
                parentWatcher = null;
            }
        }
    }

    private void File_EventHandler(object sender, FileSystemEventArgs e)
    {
        lock (lockObject) {
            // The name filter matches at any depth, so only the exact watched path, compared
            // case-insensitively, triggers; the null check drops events that arrive after Stop.
            if (watcher != null && String.Compare(e.FullPath, watchedPath, StringComparison.OrdinalIgnoreCase) == 0) {
                Notify();
            }
        }
    }

    private void ParentDirectory_Renamed(object sender, RenamedEventArgs e)
    {
        // Since && binds tighter than ||, this fires when the directory is renamed away from or
        // onto defaultDirectory and the renamed directory holds the file, or when the watched file
        // is renamed away.
        if (String.Compare(e.OldFullPath, defaultDirectory, StringComparison.OrdinalIgnoreCase) == 0 &&
            File.Exists(Path.Combine(e.FullPath, defaultFileName)) ||
            String.Compare(e.FullPath, defaultDirectory, StringComparison.OrdinalIgnoreCase) == 0 &&
            File.Exists(Path.Combine(e.FullPath, defaultFileName)) ||
            String.Compare(e.OldFullPath, watchedPath, StringComparison.OrdinalIgnoreCase) == 0)
        {
            Notify();
        }
    }

    private void Notify()
    {
        changed(this, EventArgs.Empty);
    }
}
