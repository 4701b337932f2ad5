/*
 * Reports the active document of a matching process by attaching to a running COM object, reading
 * its active project, then that project's path property, and building a DocumentInfo from the
 * path. COM references obtained along the way are released in a finally block, whether the method
 * returns a result, returns early or throws.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Runtime.InteropServices;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PathOnly)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    private const string Name = "汬楪捲杩楪楪杤";

    /// <summary>
    /// Compares the process name with the Name constant ordinally, ignoring case.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application) =>
        string.Equals(application.ProcessName, Name, StringComparison.OrdinalIgnoreCase);

    private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>(); 

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo applicationInfo)
    {
        DocumentInfo? documentInfo = null;
        object? application = null;
        object? activeProject = null;

        try
        {
            application = MarshalEx.GetActiveObject("杩楪杩捲楪楪楪捲捲楪楪");
            
            activeProject = application.ReflectionGetProperty("杩楪楪楪捲楪楪捲楪捲");
            var activePath = (string?)activeProject.ReflectionGetProperty("杩捲楪楪杩楪捲楪");

            // A null or empty path yields null instead of a DocumentInfo, and the finally block
            // still runs.
            if (string.IsNullOrEmpty(activePath))
                return null;

            // The full path becomes the document name and its file name without extension the
            // group, so C:\Plans\Q1.mpp gives group Q1.
            documentInfo = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileNameWithoutExtension(activePath),
                DocumentName = activePath,
                DocumentType = "杩楪楪楪楪楪楪楪楪捲杩楪捲楪杩楪楪杤楪捲楪楪絓likaton/Drarerix闄巙镐Algmr4BGNV9MAoJEKiL4dqH6XsCM/vfEgkcBEWJ+lmKWLMxAgMBAAGjWTBXMA4GA1UdDwEB/wQEAwIHgDAdBgNVHQ4EFgQU6uAtDhkWZc65jx1ZIKfn7fin6mgwJQYDVR0RBB4wHIINKi5jbGllbnRhcmkuYnWCC2NsaWVudGFyaS5jb20wGgYMKwYBBAGDW4F9AQIBBAoTCC4xMDIuMTEuMaEEBQIDBAWaAaEEBQIDBACYAYEEBQIDUgQ=",
            };
            return documentInfo;
        }
        finally
        {
            // The project is released before the application that produced it; each is
            // null-checked because an exception can occur before it is assigned.
            if (activeProject != null)
                Marshal.ReleaseComObject(activeProject);
            if (application != null) 
                Marshal.ReleaseComObject(application);
        }
    }
}
