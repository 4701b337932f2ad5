/*
 * Each test writes tab-separated title rules into the plug-in's folder under a fresh temp data
 * folder, loads the host with Start, and asks about notepad windows by title and handle. Start
 * must come before Ask, which uses _host. Later tests check that an edited rules file is read
 * again, that the answer for a window is kept while its title stays, that a template is written
 * when the file is missing, and that a user jump list gives full paths.
 */
using System.Text;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;

namespace Tests;

/// <summary>Title rules from the plug-in's content folder, its file's life cycle and the jump-list fallback.</summary>
public sealed class CustomTitleTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, so rules files never mix between tests.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
    /// <summary>
    /// Jump lists are written into the user's own AutomaticDestinations folder, outside _dataDir,
    /// so each one is noted here for Dispose to delete.
    /// </summary>
    private readonly List<string> _files = [];
    /// <summary>
    /// This stays null until Start runs, so Dispose uses ?. for a test that never starts.
    /// </summary>
    private PluginHost _host;

    private string RulesFile => Path.Combine(_dataDir, "Plugins", "Plugins.CustomTitle", "DocumentIdentifiers.txt");

    /// <summary>
    /// With no rules, nothing is written, which lets the fourth test see the plug-in meet a missing
    /// file. Each call replaces _host, so an earlier host has to be disposed first.
    /// </summary>
    private PluginHost Start(params string[] rules)
    {
        if (rules.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile)!);
            File.WriteAllLines(RulesFile, rules);
        }
        return _host = PluginHost.Load(_dataDir, "Plugins.CustomTitle");
    }

    /// <summary>
    /// The handle defaults to 1. Other handles get a fresh lookup rather than an answer kept for
    /// handle 1.
    /// </summary>
    private DocumentInfo Ask(string process, string title, nint window = 1) =>
        _host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = Environment.ProcessId, WindowTitle = title, WindowHandle = window }).Document;

    [Fact]
    public void RuleTurnsAWindowTitleIntoGroupAndName()
    {
        // The group pattern captures "Report.txt" and the name pattern captures "Report". The rule
        // says notepad while the window's process is "Notepad", so the process is expected to
        // match regardless of case.
        Start("notepad\t^(.*) - Notepad$\t^(.*)\\.txt - Notepad$");

        var document = Ask("Notepad", "Report.txt - Notepad");

        Assert.Equal(("Report.txt", "Report", "document-path-full"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
    }

    [Fact]
    public void RenameColumnsRewriteTheTitleAndOtherLinesAreSkipped()
    {
        // The first line starts with '#', the second has no tab and the third is for calc, and
        // none of them is expected to answer. In the fourth, columns four and six are empty. The
        // group captures Report and txt become "txt: Report" through "$2: $1", and the name's
        // become "Report (txt)" through "$1 ($2)".
        Start("# notepad\t^(.*)$",
            "notepad no tab here",
            "calc\t^(.*)$",
            "notepad\t^(\\w+)\\.(\\w+) - Notepad$\t^(\\w+)\\.(\\w+) - Notepad$\t\t$2: $1\t\t$1 ($2)");

        var document = Ask("notepad", "Report.txt - Notepad");

        Assert.Equal(("txt: Report", "Report (txt)"), (document.DocumentGroupName, document.DocumentName));
        // A title the pattern rejects gets no answer, and so does a process with no rule.
        Assert.Null(Ask("notepad", "Untitled"));
        Assert.Null(Ask("wordpad", "Report.txt - Notepad"));
    }

    [Fact]
    public void EditedRulesFileIsReadAgainAndTheCacheKeepsAWindowWhileItsTitleStays()
    {
        Start("notepad\t^(.*) - Notepad$");
        Assert.Equal("Report.txt", Ask("notepad", "Report.txt - Notepad").DocumentGroupName);

        // The new rule captures only "Report", without ".txt".
        File.WriteAllText(RulesFile, "notepad\t^(.*)\\.txt - Notepad$\n");

        // Window 1 keeps its earlier answer while its title is unchanged, even though the file has
        // been edited.
        Assert.Equal("Report.txt", Ask("notepad", "Report.txt - Notepad").DocumentGroupName);
        // The edit may be picked up some time after the write. The loop tries a new handle every
        // 100 ms, up to handle 49, until the new answer shows up.
        var window = 2;
        while (window < 50 && Ask("notepad", "Report.txt - Notepad", window).DocumentGroupName != "Report")
        {
            window++;
            Thread.Sleep(100);
        }
        Assert.Equal("Report", Ask("notepad", "Report.txt - Notepad", window).DocumentGroupName);
        // A title not asked about before is expected to get the new rule's answer, "Notes".
        Assert.Equal("Notes", Ask("notepad", "Notes.txt - Notepad").DocumentGroupName);
    }

    [Fact]
    public void MissingRulesFileGetsTheTemplateAndAnOlderRulesFileIsMovedOverIt()
    {
        // With no file present, the plug-in is expected to write a template in which every
        // non-empty line starts with '#'.
        Start();
        var template = File.ReadAllText(RulesFile);
        Assert.All(template.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => Assert.StartsWith("#", line));
        _host.Dispose();

        // An older CustomTitle.json at the data folder's root, holding tab rules, is expected to
        // be gone after Start while its rule answers.
        var olderFile = Path.Combine(_dataDir, "CustomTitle.json");
        File.WriteAllText(olderFile, "notepad\t^(.*) - Notepad$\n");
        Start();

        Assert.False(File.Exists(olderFile));
        Assert.Equal("Report.txt", Ask("notepad", "Report.txt - Notepad").DocumentGroupName);
    }

    [Fact]
    public void JumpListGivesTheFullPathOfAnEntryWhoseFileExists()
    {
        var documentsDir = Directory.CreateDirectory(Path.Combine(_dataDir, "documents")).FullName;
        var report = Path.Combine(documentsDir, "Report.txt");
        var notes = Path.Combine(documentsDir, "Notes.txt");
        File.WriteAllText(report, "");
        // Report.txt exists and Notes.txt doesn't yet. The /elsewhere entry for Report.txt is
        // older and has no file behind it.
        WriteJumpList((Path.Combine("/elsewhere", "Report.txt"), new DateTime(2025, 1, 1)), (report, new DateTime(2026, 1, 1)), (notes, new DateTime(2026, 1, 1)));
        Start("notepad\t^(.*) - Notepad$");
        // The jump-list lookup is switched on by a setting, after the host has loaded.
        _host.Settings.Set("EnableJumpListRecentlyUsableFileRetriever", "true");

        Assert.Equal(report, Ask("notepad", "Report.txt - Notepad").DocumentName);
        // A title with no jump-list entry gets its name from the title.
        Assert.Equal("Other.txt", Ask("notepad", "Other.txt - Notepad").DocumentName);

        // An entry whose file is missing is answered by the title, and cached only once the tries passed the limit.
        for (var i = 0; i < 3; i++)
            Assert.Equal("Notes.txt", Ask("notepad", "Notes.txt - Notepad").DocumentName);
        File.WriteAllText(notes, "");
        // Window 1 now gives the full path, so its three title answers were not kept.
        Assert.Equal(notes, Ask("notepad", "Notes.txt - Notepad").DocumentName);
        File.Delete(notes);
        for (var i = 0; i < 4; i++)
            Assert.Equal("Notes.txt", Ask("notepad", "Notes.txt - Notepad", window: 2).DocumentName);
        File.WriteAllText(notes, "");
        // Window 2 answered four times by title while the file was missing. The fourth answer was
        // kept, so the file's return changes nothing.
        Assert.Equal("Notes.txt", Ask("notepad", "Notes.txt - Notepad", window: 2).DocumentName);
    }

    // A jump list in the DestList layout of version 4: a 32-byte header, then each entry's fixed fields, its path and 4 bytes.
    private void WriteJumpList(params (string Path, DateTime LastModified)[] entries)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        writer.Write(4);
        writer.Write(entries.Length);
        // The header is 32 bytes: version 4, the count, and 24 zero bytes.
        writer.Write(new byte[24]);
        foreach (var (path, lastModified) in entries)
        {
            // The fields come to 96 zero bytes, the FILETIME at 96, and 20 zero bytes, which is
            // 124 bytes, the offset where a version 3 or later reader finds the path length. The
            // length counts UTF-16 characters.
            writer.Write(new byte[96]);
            writer.Write(lastModified.ToFileTimeUtc());
            writer.Write(new byte[20]);
            writer.Write((ushort)path.Length);
            writer.Write(Encoding.Unicode.GetBytes(path));
            writer.Write(0);
        }
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        // A new GUID names each file, so it cannot clash with the user's own jump lists.
        var file = Path.Combine(Directory.CreateDirectory(directory).FullName, $"{Guid.NewGuid():N}.automaticDestinations-ms");
        _files.Add(file);
        // OpenMcdf stores the bytes as the DestList stream of a compound file, which is where
        // AutomaticDestination reads them.
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }

    /// <summary>
    /// The host is disposed first, then the jump lists outside the data folder are deleted, then
    /// the data folder with everything in it.
    /// </summary>
    public void Dispose()
    {
        _host?.Dispose();
        _files.ForEach(File.Delete);
        Directory.Delete(_dataDir, true);
    }
}
