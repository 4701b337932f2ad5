using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Common;
using UIAComWrapper;

namespace Tests;

/// <summary>The Brave retrievers and the UI Automation path code they read the address bar with.</summary>
public class BraveTests
{
    [Fact]
    public void HostReachesTheBraveRetrieversWhichStopWhereTheHiddenConstantsAreNeeded()
    {
        using var host = PluginHost.Load(Path.GetTempPath(), "Plugins.Brave");

        Assert.Null(host.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProductMajorPart = 120 }).Document);
        Assert.Throws<NotSupportedException>(() => host.GetDocument(new ApplicationInfo { ProcessName = "brave", ProductMajorPart = 120 }));
    }

    [Fact]
    public void PathFindsAndReadsTheAddressBarAndFailsWhereALevelOrPredicateDoesNotMatch()
    {
        // Each element gets its control type's name as its name and a null value. That gives it no
        // value pattern, so only the Edit built in full below has text.
        AutomationElement Element(ControlType type, params AutomationElement[] children) => new(type, type.ProgrammaticName, null, children);
        // The root Pane has two Pane children. The first holds a Button. The second holds a
        // ToolBar holding the Edit named "Address", with the text "example.org/news".
        AutomationElement.Register(501, Element(ControlType.Pane,
            Element(ControlType.Pane, Element(ControlType.Button)),
            Element(ControlType.Pane, Element(ControlType.ToolBar, new AutomationElement(ControlType.Edit, "Address", "example.org/news")))));
        AutomationPath Path(params AutomationNodeRule[] rules) => new(rules, NullLogger.Instance, true);
        // There is one rule per level below the root. Only the second Pane has a ToolBar, so the
        // path must get past the first Pane to match.
        var addressBar = Path(new(ControlType.Pane), new(ControlType.ToolBar), new(ControlType.Edit, e => e.Current.Name == "Address"));

        Assert.True(addressBar.TestPath(501));
        Assert.Equal("example.org/news", addressBar.GetTextValue(501));
        // Handle 502 has no registered tree, so FromHandle gives null and the path fails.
        Assert.False(addressBar.TestPath(502));
        // The Edit's name is "Address", not "Search", so the last predicate rejects it and no text
        // comes back.
        Assert.Null(Path(new(ControlType.Pane), new(ControlType.ToolBar), new(ControlType.Edit, e => e.Current.Name == "Search")).GetTextValue(501));
        Assert.False(Path(new(ControlType.Pane), new(ControlType.Group)).TestPath(501));
        // The path stops at the ToolBar, which has no value pattern, so the text is null even
        // though the path matches.
        Assert.Null(Path(new(ControlType.Pane), new(ControlType.ToolBar)).GetTextValue(501));
    }

    [Fact]
    public void AddressTextBecomesAWebUriAndBraveIsKnownByItsProcessName()
    {
        // Bare host text gets an https scheme. A text with its own http scheme keeps it, and Uri
        // adds the trailing slash.
        Assert.Equal("https://example.org/news", BraveWindowHelpers.ToWebUri("example.org/news")!.ToString());
        Assert.Equal("http://localhost:8080/", BraveWindowHelpers.ToWebUri("http://localhost:8080")!.ToString());
        // Text containing spaces, a single word with no dot, and null each give null.
        Assert.Null(BraveWindowHelpers.ToWebUri("what is the news"));
        Assert.Null(BraveWindowHelpers.ToWebUri("news"));
        Assert.Null(BraveWindowHelpers.ToWebUri(null));

        Assert.True(BraveWindowHelpers.IsBraveProcess("Brave"));
        // A full executable path, with forward slashes, is recognised as well as the bare name.
        Assert.True(BraveWindowHelpers.IsBraveProcess(@"C:\Program Files\BraveSoftware\brave.exe".Replace('\\', '/')));
        Assert.False(BraveWindowHelpers.IsBraveProcess("chrome"));
        Assert.False(BraveWindowHelpers.IsBraveProcess(null));
    }
}
