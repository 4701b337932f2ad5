/*
 * Turns the latest browser message for a process into a DocumentInfo for the tracker.
 * DocumentExtension fills two static caches, keyed by process id and by lowercased process name,
 * each with a five-minute cache duration. Lookups try the id first and fall back to the name. The
 * constructor replaces both caches, starts a repeating 1.5-second timer that calls
 * EnsureServerRunning, and also calls it once at once, so the static lookups need an instance
 * built first.
 */
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using System.Timers;
using WebSocketSharp.Server;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

    private int port = 54321;

    private WebSocketServer wssv;

    public DocumentSocketServer()
    {
        DocumentCacheById = new LruCache<int?, BrowserMessage>(
            cacheDuration: TimeSpan.FromMinutes(5));
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(
            cacheDuration: TimeSpan.FromMinutes(5));

        Timer timer = new Timer { AutoReset = true, Interval = 1500 };

        timer.Elapsed += OffConnection;
        timer.Start();

        EnsureServerRunning();
    }

    public static DocumentInfo? GetDocument(string? processName, int? processId)
    {
        var cachedDocument = GetCachedDocument(processName, processId);
        if (cachedDocument == null)
        {
            return null;
        }

        return ProcessCachedDocument(cachedDocument);
    }
    /// <summary>
    /// Fills in what the message leaves null: a missing name comes from Document, and a missing
    /// group comes from the name and type. Returns null when no name can be derived.
    /// </summary>
    private static DocumentInfo? ProcessCachedDocument(BrowserMessage cachedDocument)
    {
        if (cachedDocument.DocumentType == null)
        {
            // A message without a DocumentType is treated as a File whose Document is its Url.
            // This changes the cached message itself, so later lookups of it take the typed path.
            return ProcessLegacyCachedDocument(cachedDocument);
        }

        var documentType = cachedDocument.DocumentType;
        var documentName = cachedDocument.DocumentName;

        if (documentName == null)
            documentName = GetDocumentName(cachedDocument.Document, documentType);

        if (documentName == null)
            return null;

        var documentGroupName = cachedDocument.DocumentGroup;
        if (documentGroupName == null)
            documentGroupName = GetDocumentGroupName(documentName, documentType);

        return new DocumentInfo
        {
            DocumentGroupName = documentGroupName,
            DocumentName = documentName,
            DocumentType = documentType,
            Title = cachedDocument.Title,
        };
    }

    private static DocumentInfo? ProcessLegacyCachedDocument(BrowserMessage cachedDocument)
    {
        cachedDocument.Document = cachedDocument.Url;
        cachedDocument.DocumentType = "File";

        return ProcessCachedDocument(cachedDocument);
    }

    private static string? GetDocumentName(string? document, string documentType)
    {
        // File documents pass through unchanged. Other types must parse as a URI, or the null name
        // drops the whole document.
        if (documentType == "File")
            return document;

        var uri = UriParserHelper.TryParse(document);
        return uri?.ToString();
    }

    private static string? GetDocumentGroupName(string documentName, string documentType)
    {
        switch (documentType)
        {
            case "CodeFile":
                // For example, a CodeFile named C:\src\App.cs is grouped as App.cs.
                return Path.GetFileName(documentName);
            case "WebBrowserPage":
                var uri = UriParserHelper.TryParse(documentName);
                // Web pages are grouped by URI host; a name that fails to parse gives a null
                // group.
                return uri?.Host;
            default:
                return documentName;
        }
    }

    public static bool? IsPrivate(string? processName, int? processId)
    {
        var document = GetCachedDocument(processName, processId);

        if (document == null)
        {
            return null;
        }

        return document.IsPrivate;
    }

    /// <summary>
    /// Maps several browser process names to one shared key, so a message stored under that key
    /// answers for each listed browser. Unlisted names look up under their own name.
    /// </summary>
    public static Dictionary<string, string?> _mapProcessNames = new Dictionary<string, string?>()
    {
        ["firefox"] = "firefoxbrowsers",
        ["msedge"] = "firefoxbrowsers",
        ["chrome"] = "firefoxbrowsers",
        ["gren"] = "firefoxbrowsers",
        ["gren-daybreak"] = "firefoxbrowsers",
    };

    private static BrowserMessage? GetCachedDocument(string? processName, int? processId)
    {
        var cachedDocument = DocumentCacheById.GetValueOrDefault(processId);
        if (cachedDocument is null)
        {
            // processName must not be null here. The mapped value is used when present, otherwise
            // the name itself, both lowercased to match how DocumentExtension stores keys.
            cachedDocument = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName!.ToLower())?.ToLower() ?? processName.ToLower());
        }

        return cachedDocument;
    }

    /// <summary>
    /// Runs on every timer tick, so EnsureServerRunning is retried every 1.5 seconds.
    /// </summary>
    private void OffConnection(object? sender, ElapsedEventArgs e)
    {
        EnsureServerRunning();
    }
}
