/*
 * Starts the document WebSocket server on the loopback address and restarts it if it stops,
 * checking and creating it under a lock so that concurrent callers don't each start a server.
 */
using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    private readonly object serverLock = new object();

    /// <summary>Starts the server on the loopback address, or starts it again when it has stopped.</summary>
    private void EnsureServerRunning()
    {
        lock (serverLock)
        {
            // A server that still listens is kept; a missing or stopped one is replaced.
            if (wssv != null && wssv.IsListening)
                return;
            try
            {
                wssv = new WebSocketServer(IPAddress.Loopback, port, false);
                wssv.AddWebSocketService<DocumentExtension>("/");
                wssv.Start();
            }
            catch (Exception ex)
            {
                // A failed start is only logged, so a later call tries again.
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
