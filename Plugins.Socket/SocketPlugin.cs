/*
 * Connects the socket cache to the tracker. A document retriever answers document lookups, and a
 * status provider marks browser windows Private or OnClient. Both query DocumentSocketServer's
 * static methods with the process name and id.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace Plugins.Socket;

public class SocketDocumentRetreiver : IDocumentRetreiver
{
    /// <summary>
    /// Kept so that the server, its caches and its timer are created with the retriever, while
    /// lookups go through static members.
    /// </summary>
    private DocumentSocketServer documentSocketServer;

    public SocketDocumentRetreiver()
    {
        this.documentSocketServer = new DocumentSocketServer();
    }

    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
    }
}

public class SocketPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // A pre-built instance is registered, so the socket server starts when ConfigureServices
        // runs, not on first resolve.
        services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
        services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
    }
}

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Normal)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        ApplicationStatus? windowStatus = null;
        var isPrivateBrowserWindow = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
        // A null result, from no cached message or a message without IsPrivate, leaves the status
        // null and gives no opinion.
        if (isPrivateBrowserWindow != null)
        {
            if (isPrivateBrowserWindow == true)
            {
                windowStatus = ApplicationStatus.Private;
            }
            else
            {
                windowStatus = ApplicationStatus.OnClient;
            }
        }

        return windowStatus;
    }
}
