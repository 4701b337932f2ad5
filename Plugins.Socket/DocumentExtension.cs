/*
 * Turns each incoming socket message into a BrowserMessage and stores it in one of the static
 * caches that DocumentSocketServer reads. Open, close and error events do nothing.
 */
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using System;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentExtension : WebSocketBehavior
{
    public DocumentExtension()
    {
        IgnoreExtensions = true;
    }

    protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
    {
        var browserMessage = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

        if (browserMessage.ProcessId != null)
        {
            DocumentSocketServer.DocumentCacheById[browserMessage.ProcessId.Value] = browserMessage;
        }
        else
        {
            // Without a process id, ProcessName must be set. Lowercasing matches the lookup keys
            // built in GetCachedDocument.
            DocumentSocketServer.DocumentCacheByProcessName[browserMessage.ProcessName!.ToLower()] = browserMessage;
        }
    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(WebSocketSharp.CloseEventArgs e)
    {
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {
    }
}
