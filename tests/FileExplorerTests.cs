/*
 * Checks that the File Explorer document retriever queries the shell only for the explorer
 * process. Where the shell can't be reached, it returns no document and writes a line to standard
 * error, which the test captures by swapping Console.Error.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>
/// Console.SetError changes a process-wide writer, so tests in this collection must not run
/// alongside others.
/// </summary>
[CollectionDefinition(nameof(StandardErrorCollection), DisableParallelization = true)]
public class StandardErrorCollection;

/// <summary>The File Explorer retriever asks the shell only for the explorer process; here the shell can't be reached.</summary>
[Collection(nameof(StandardErrorCollection))]
public class FileExplorerTests
{
    [Fact]
    public void AsksTheShellOnlyForExplorerAndAnswersNothingWhereItCantBeReached()
    {
        using var host = PluginHost.Load(Path.GetTempPath(), "Plugins.FileExplorer");
        var log = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(log);
        try
        {
            // A non-explorer process must get no document and must log nothing, which shows the
            // shell was never asked.
            Assert.Null(host.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowHandle = 42 }).Document);
            Assert.DoesNotContain("File Explorer", log.ToString());

            // "Explorer" with a capital E still counts as the explorer process.
            Assert.Null(host.GetDocument(new ApplicationInfo { ProcessName = "Explorer", WindowHandle = 42 }).Document);
            Assert.Contains("File Explorer windows can't be reached", log.ToString());
        }
        finally
        {
            // Restored in finally, so a failed assertion doesn't leave later tests writing into
            // the StringWriter.
            Console.SetError(standardError);
        }
    }
}
