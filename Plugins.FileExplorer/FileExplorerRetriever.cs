using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer;

/// <summary>The folder that the File Explorer window shows, asked of the shell's windows over COM.</summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PathOnly)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Process names are compared without regard to case, so "Explorer" and "explorer" both match.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application) =>
        string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        object? shell = null;
        try
        {
            // With throwOnError, a missing ProgID throws into the catch below instead of giving
            // null.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", throwOnError: true)!)!;
            var windows = shell.GetType().InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, null)!;
            var count = (int)windows.ReflectionGetProperty("Count");
            for (var i = 0; i < count; i++)
            {
                var window = windows.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, windows, [i]);
                // HWND is widened to long so the comparison with the window handle holds whatever
                // integer type COM returns. Entries where Item gives null are skipped.
                if (window == null || Convert.ToInt64(window.ReflectionGetProperty("HWND")) != application.WindowHandle)
                    continue;

                var folder = window.ReflectionGetProperty("Document").ReflectionGetProperty("Folder");
                var path = (string?)folder.ReflectionGetProperty("Self").ReflectionGetProperty("Path");
                // A window with no file-system path gives no document.
                if (string.IsNullOrEmpty(path))
                    return null;

                return new DocumentInfo
                {
                    DocumentGroupName = (string)folder.ReflectionGetProperty("Title"),
                    DocumentName = path,
                    DocumentType = "Folder",
                };
            }
            return null;
        }
        catch (Exception ex)
        {
            // Every failure is logged and gives null, so the caller never sees an exception from
            // here.
            ApplicationLog.WriteInfo("File Explorer windows can't be reached: " + ex.Message);
            return null;
        }
        finally
        {
            // The shell is released on every path out of the method: a return from the loop, a
            // miss, or an exception.
            if (shell != null)
                Marshal.ReleaseComObject(shell);
        }
    }
}
