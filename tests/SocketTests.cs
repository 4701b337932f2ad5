/*
 * Tests the socket plug-in's WebSocket server, to which browser and editor extensions send what
 * they are showing. Each test connects a client to a fixed local port, sends JSON messages, then
 * polls the shared plug-in host for the document and status of a process. Both current messages
 * keyed by process id and legacy messages keyed by a browser-family name are covered.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;

namespace Tests;

/// <summary>
/// One host is loaded once for every test in the class and disposed after the last one.
/// </summary>
public sealed class SocketHostFixture : IDisposable
{
    public PluginHost Host { get; } = PluginHost.Load(Path.Combine(Path.GetTempPath(), "socket-tests"), "Plugins.Socket");

    public void Dispose() => Host.Dispose();
}

/// <summary>Browser extensions send what they show to the plug-in's WebSocket server; the host asks for it.</summary>
public class SocketTests(SocketHostFixture fixture) : IClassFixture<SocketHostFixture>
{
    private static void Send(params string[] messages)
    {
        // The server is expected at this fixed loopback port.
        using var client = new WebSocket("ws://127.0.0.1:54321/");
        client.Connect();
        Thread.Sleep(1000); // the library drops a session whose first message comes before it has opened,
        foreach (var message in messages)
            client.Send(message);
        Thread.Sleep(300); // and drops messages it hasn't handed on when the session closes
    }

    private DocumentInfo Document(string process, int? processId)
    {
        var application = new ApplicationInfo { ProcessName = process, ProcessId = processId };
        // Messages are handled asynchronously, so the host is polled up to 50 times, 100 ms apart
        // (about 5 s), before giving up with null.
        for (var tries = 0; tries < 50; tries++, Thread.Sleep(100))
        {
            var document = fixture.Host.GetDocument(application).Document;
            if (document != null)
                return document;
        }
        return null;
    }

    private ApplicationStatus[] Statuses(string process, int processId) =>
        fixture.Host.GetStatuses(new ActiveProcess { ProcessName = process, ProcessId = processId }, 0).Select(s => s.Status).ToArray();

    [Fact]
    public void MessagesGiveEachProcessItsDocumentAndWindowStatus()
    {
        Send("""{"ProcessId":101,"ProcessName":"vivaldi","Title":"News","IsPrivate":true,"DocumentType":"WebBrowserPage","Document":"https://news.example.org/today"}""",
            """{"ProcessId":202,"ProcessName":"code","IsPrivate":false,"DocumentType":"CodeFile","Document":"file:///home/me/src/main.cs"}""");

        var page = Document("vivaldi", 101);
        // For a web page, the group name is the URL's host, and the name is the full URL.
        Assert.Equal(("news.example.org", "https://news.example.org/today", "WebBrowserPage", "News"),
            (page.DocumentGroupName, page.DocumentName, page.DocumentType, page.Title));
        var code = Document("code", 202);
        // For a code file, the group name is the file name taken from the file URL.
        Assert.Equal(("main.cs", "file:///home/me/src/main.cs"), (code.DocumentGroupName, code.DocumentName));
        // IsPrivate true gives the Private status, while false gives OnClient.
        Assert.Equal([ApplicationStatus.Private], Statuses("vivaldi", 101));
        Assert.Equal([ApplicationStatus.OnClient], Statuses("code", 202));

        // A process that sent nothing gets neither a document nor any status.
        Assert.Null(fixture.Host.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 303 }).Document);
        Assert.Empty(Statuses("notepad", 303));
    }

    [Fact]
    public void LegacyMessageByProcessNameIsFoundThroughTheNameMapping()
    {
        // The legacy message has a Url instead of Document, and names a browser family instead of
        // a process id.
        Send("""{"ProcessName":"FirefoxBrowsers","Url":"https://mail.example.org/inbox"}""");

        // Asking for "chrome" finds the "FirefoxBrowsers" message, so the name mapping links that
        // process name to the family.
        var document = Document("chrome", 404);

        // A legacy message uses the whole URL for both the group name and the name, and gets the
        // type "File".
        Assert.Equal(("https://mail.example.org/inbox", "https://mail.example.org/inbox", "File"),
            (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // "opera" isn't linked to that family, so it gets no document.
        Assert.Null(fixture.Host.GetDocument(new ApplicationInfo { ProcessName = "opera", ProcessId = 405 }).Document);
    }
}
