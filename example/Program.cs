using Example;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// The data folder: the first argument, else the PLUGIN_DATA_DIR setting, else ./data.
var dataDir = Path.GetFullPath(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("PLUGIN_DATA_DIR") ?? "data");
// The host, with its plug-ins and services, is disposed when input ends.
using var host = PluginHost.Load(dataDir);
Console.WriteLine($"loaded {host.Plugins.Count} plug-in classes; data folder {dataDir}");

var timelines = new List<Timeline>();
string line;
// Input ends at end of stream, where ReadLine gives null.
while ((line = Console.ReadLine()) != null)
{
    // A command's last word takes the rest of the line (a window title, a JSON text).
    string[] Words(int count) => line.Split(' ', count, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // Splitting into two words is only to read the command. Each case splits again with its own
    // count.
    var words = Words(2);
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "document":
                // For example, "document explorer 42 10 1234 My Docs" gives six words, with "My
                // Docs" as the title. The title may be left out.
                words = Words(6);
                var application = new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.Parse(words[2]),
                    ProductMajorPart = int.Parse(words[3]),
                    WindowHandle = nint.Parse(words[4]),
                    WindowTitle = words.ElementAtOrDefault(5) ?? "",
                };
                var (document, retriever) = host.GetDocument(application);
                Console.WriteLine(document == null
                    ? "no retriever answered"
                    : $"{retriever}: group '{document.DocumentGroupName}', name '{document.DocumentName}', type '{document.DocumentType}'");
                break;
            case "status":
                words = Words(5);
                var process = new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]), ProductMajorPart = int.Parse(words[3]) };
                var statuses = host.GetStatuses(process, nint.Parse(words[4])).ToArray();
                foreach (var (status, provider) in statuses)
                    Console.WriteLine($"{provider}: {status}");
                if (statuses.Length == 0)
                    Console.WriteLine("no status provider answered");
                break;
            case "setting":
                words = Words(3);
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"{words[1]} = {words[2]}");
                break;
            case "timeline":
                words = Words(3);
                timelines.Add(host.CreateTimeline(words[1], words.ElementAtOrDefault(2) ?? "{}"));
                Console.WriteLine($"timeline {timelines.Count}: {timelines[^1].GetType().Name} '{timelines[^1].DisplayName}'");
                break;
            case "activities":
                words = Words(4);
                // Timelines are numbered from 1, as they are printed when created.
                var timeline = timelines[int.Parse(words[1]) - 1];
                var activities = host.Registry.GetActivityFetcher(timeline)
                    .Enumerate(timeline, DateOnly.Parse(words[2]).DayNumber, DateOnly.Parse(words[3]).DayNumber, "", DefaultNodeBehavior.Collapsed);
                PrintActivities(activities);
                break;
            case "dayview":
                words = Words(3);
                var day = DateOnly.Parse(words[2]).DayNumber;
                // The day's bounds are moved by the configured day-start shift, so the view covers
                // the user's day and not the calendar day.
                var shift = host.Settings.GetSnapshot().GetDayStartShift();
                var (result, error) = host.LoadDay(timelines[int.Parse(words[1]) - 1], day.AsStartDateTime(shift), day.AsEndDateTime(shift));
                if (error != null)
                    Console.WriteLine("day view error: " + error.Message);
                else
                    PrintActivities(result.Activities);
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}

static void PrintActivities(IEnumerable<Activity> activities)
{
    var count = 0;
    foreach (var activity in activities)
    {
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  [{activity.Group?.DisplayName}]  {activity.DisplayName}");
        count++;
    }
    Console.WriteLine($"{count} activities");
}
