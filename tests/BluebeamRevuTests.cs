/*
 * Each test writes a binary sessions file into a folder named by the test's version number under
 * the common application data folder, then asks the plug-in host about a Revu window whose major
 * version points there. xUnit makes a new instance for each test, so each test gets its own host,
 * and Dispose removes the folder afterwards. WriteSessions has to run before Ask for a session to
 * be found.
 */
using System.Text;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>The Revu retriever reads the recent-sessions file of the window's major version.</summary>
public sealed class BluebeamRevuTests : IDisposable
{
    // A version number no real install uses, so the test's file stands alone.
    private const int Version = 9917;
    /// <summary>
    /// The folder is named by the number alone. Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _versionDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $"{Version}");
    private readonly PluginHost _host = PluginHost.Load(Path.Combine(Path.GetTempPath(), "revu-tests"), "Plugins.BluebeamRevu");

    /// <summary>
    /// The file lies at XML\MRUFiles.dat under the version folder.
    /// </summary>
    private string SessionsFile => Path.Combine(_versionDir, "XML\\MRUFiles.dat");

    /// <summary>
    /// fileTime becomes the file's last-write time. The third test gives the rewrite a later time
    /// and expects the new contents to be read.
    /// </summary>
    private void WriteSessions(DateTime fileTime, params (string Dir, string File, DateTime LastWrite)[] sessions)
    {
        Directory.CreateDirectory(_versionDir);
        // The writer is UTF-8, so each string goes out with its length first, followed by its
        // UTF-8 bytes.
        using (var writer = new BinaryWriter(File.Create(SessionsFile), Encoding.UTF8))
        {
            // The header is 16 bytes: the entry count as a uint, then a zero uint and a zero long.
            writer.Write((uint)sessions.Length);
            writer.Write(0u);
            writer.Write(0L);
            foreach (var (dir, file, lastWrite) in sessions)
            {
                // Each entry is written in this order: a zero long, a false byte, the folder and
                // the file name, the last write as ticks, the int 1, and two strings.
                writer.Write(0L);
                writer.Write(false);
                writer.Write(dir);
                writer.Write(file);
                writer.Write(lastWrite.Ticks);
                writer.Write(1);
                writer.Write("subject");
                writer.Write(" comments ");
            }
        }
        // This is set after the writer's block has closed. Closing writes to the file, which would
        // replace a time set earlier.
        File.SetLastWriteTimeUtc(SessionsFile, fileTime);
    }

    /// <summary>
    /// ProductMajorPart carries the test's version, which leads to the test's folder. Document is
    /// null when nothing matches.
    /// </summary>
    private DocumentInfo Ask(string title) =>
        _host.GetDocument(new ApplicationInfo { ProcessName = "Revu", ProcessId = 1, ProductMajorPart = Version, WindowTitle = title }).Document;

    /// <summary>
    /// The title "Revu 20 - Plan*" is expected to give the session "Plan.rsf": the group is the
    /// file name, the name is the folder and file combined, and the type is "Bluebeam". The x64
    /// 2017 title form is expected to give the same group.
    /// </summary>
    [Fact]
    public void RevuWindowTitleGivesTheSessionsFolderAndFile()
    {
        WriteSessions(new DateTime(2026, 1, 1), ("/srv/sessions", "Plan.rsf", new DateTime(2026, 1, 1)));

        var document = Ask("Revu 20 - Plan*");

        Assert.Equal("Plan.rsf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/srv/sessions", "Plan.rsf"), document.DocumentName);
        Assert.Equal("Bluebeam", document.DocumentType);
        Assert.Equal("Plan.rsf", Ask("Bluebeam Revu x64 2017 - Plan").DocumentGroupName);
    }

    [Fact]
    public void NoAnswerForAnUnknownTitleASessionNotInTheFileOrNoFile()
    {
        // A title without the "Revu ... - " form gets no answer, even before any file exists.
        Assert.Null(Ask("Plan"));
        WriteSessions(new DateTime(2026, 1, 1), ("/srv/sessions", "Plan.rsf", new DateTime(2026, 1, 1)));
        Assert.Null(Ask("Revu 20 - Other"));
        Directory.Delete(_versionDir, true);
        // A new host, loaded from another data folder, is asked once the folder is gone, so the
        // answer cannot come from what _host read earlier.
        using var host = PluginHost.Load(Path.GetTempPath(), "Plugins.BluebeamRevu");
        Assert.Null(host.GetDocument(new ApplicationInfo { ProcessName = "Revu", ProductMajorPart = Version, WindowTitle = "Revu 20 - Plan" }).Document);
    }

    [Fact]
    public void NewestOfTwoSessionsOfOneNameWinsAndARewrittenFileIsReadAgain()
    {
        // Two sessions share one file name. The one with the later last write (2026, under /new)
        // is expected to win.
        WriteSessions(new DateTime(2026, 1, 1),
            ("/old", "Plan.rsf", new DateTime(2025, 1, 1)),
            ("/new", "Plan.rsf", new DateTime(2026, 1, 1)));
        Assert.Equal(Path.Combine("/new", "Plan.rsf"), Ask("Revu 20 - Plan").DocumentName);

        // The rewrite carries a later file time (February), and its single session under /moved is
        // expected to replace the earlier answer.
        WriteSessions(new DateTime(2026, 2, 1), ("/moved", "Plan.rsf", new DateTime(2026, 2, 1)));
        Assert.Equal(Path.Combine("/moved", "Plan.rsf"), Ask("Revu 20 - Plan").DocumentName);
    }

    /// <summary>
    /// The host is disposed first. Then the folder is deleted unless a test already deleted it.
    /// </summary>
    public void Dispose()
    {
        _host.Dispose();
        if (Directory.Exists(_versionDir))
            Directory.Delete(_versionDir, true);
    }
}
