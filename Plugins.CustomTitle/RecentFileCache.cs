using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps the document last found for each window while its process and title stay the same,
/// and counts the tries for a jump-list entry whose file can't be reached.
/// </summary>
public class RecentFileCache
{
    private const int JumpListFileRetries = 3;

    private readonly Dictionary<nint, (int? ProcessId, string WindowTitle, DocumentInfo Document)> _documents = new();
    private int _jumpListFileTries;

    /// <summary>The document cached for this window, or null; a cached one is dropped once the window's process or title changed.</summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (!_documents.TryGetValue(application.WindowHandle, out var cached))
            return null;
        if (cached.ProcessId == application.ProcessId && cached.WindowTitle == application.WindowTitle)
            return cached.Document;
        _documents.Remove(application.WindowHandle);
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo document)
    {
        _documents[application.WindowHandle] = (application.ProcessId, application.WindowTitle, document);
        _jumpListFileTries = 0;
    }

    /// <summary>Counts a try when asked to; true once the tries passed the limit.</summary>
    public bool CheckJumpListFileRetryExceeded(bool countTry)
    {
        if (countTry)
            _jumpListFileTries++;
        return _jumpListFileTries > JumpListFileRetries;
    }
}
