// A console stand-in for the host: loads the plugins through the host stand-in's loader and runs one host action.
using System.Globalization;
using Finkit.ManicTime.Plugins.Activities;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// HOST_DATA_DIR overrides the data folder. Otherwise it is a folder named host under local
// application data.
var dataDir = Environment.GetEnvironmentVariable("HOST_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "host");
// The loader is disposed when the program ends, on every return path.
using var loader = PluginLoader.Load(AppContext.BaseDirectory, dataDir);

try
{
    // The first argument chooses the command. The when clauses send a wrong argument count, like
    // no argument at all, to the usage text and exit code 2.
    switch (args.FirstOrDefault())
    {
        case "plugins":
            foreach (var line in loader.Describe())
                Console.WriteLine(line);
            return 0;
        case "document" when args.Length >= 3:
            // Arguments four to six are optional, and a missing window handle becomes 0. A
            // non-numeric value throws FormatException, which the catch prints with exit code 1.
            var document = loader.GetDocument(new ApplicationInfo
            {
                ProcessName = args[1],
                WindowTitle = args[2],
                ProductMajorPart = args.Length > 3 ? int.Parse(args[3]) : null,
                ProcessId = args.Length > 4 ? int.Parse(args[4]) : null,
                WindowHandle = args.Length > 5 ? nint.Parse(args[5]) : 0,
            });
            Console.WriteLine(document is null
                ? "no document"
                : $"{document.DocumentType}: {document.DocumentName} (group {document.DocumentGroupName})");
            return 0;
        case "day" when args.Length == 3:
            // LoadDay hands back its error instead of throwing it. Rethrowing the error sends it
            // through the same printing path as every other failure.
            var (result, error) = loader.LoadDay(loader.ReadTimeline(args[1]), Date(args[2]));
            if (error != null)
                throw error;
            Print(result.Activities);
            return 0;
        case "activities" when args.Length == 4:
            Print(loader.FetchActivities(loader.ReadTimeline(args[1]), Date(args[2]), Date(args[3])));
            return 0;
        case "import" when args.Length == 4:
            foreach (var e in loader.Import(loader.ReadTimeline(args[1]), Date(args[2]), Date(args[3])))
                Console.WriteLine($"{e.StartTime:yyyy-MM-dd HH:mm} - {e.EndTime:yyyy-MM-dd HH:mm}  {e.DisplayName}");
            return 0;
        default:
            Console.Error.WriteLine("""
                usage: example plugins
                       example document <process> <title> [<major version> [<process id> [<window handle>]]]
                       example day <timeline.json> <yyyy-MM-dd>
                       example activities <timeline.json> <from yyyy-MM-dd> <to yyyy-MM-dd>
                       example import <timeline.json> <from yyyy-MM-dd> <to yyyy-MM-dd>
                """);
            return 2;
    }
}
catch (Exception ex)
{
    // As the host shows an error: its message, then what it wraps.
    var messages = new List<string>();
    // The loop walks the InnerException chain and skips AggregateException and
    // TargetInvocationException wrappers. An HttpRequestException inside a
    // TargetInvocationException therefore prints its own message, followed by its inner message
    // after " <- ".
    for (var e = ex; e != null; e = e.InnerException)
        if (e is not AggregateException and not System.Reflection.TargetInvocationException)
            messages.Add(e.Message);
    // Errors are written to standard output, unlike the usage text, which goes to standard error.
    Console.WriteLine($"error: {string.Join(" <- ", messages)}");
    return 1;
}

// The date must be exactly yyyy-MM-dd; a month or day without its leading zero throws
// FormatException.
static DateOnly Date(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

static void Print(IEnumerable<Activity> activities)
{
    // The group colour prints as six hex digits. An activity without a group prints "[ #]".
    foreach (var a in activities)
        Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  " +
            $"[{a.Group?.DisplayName} #{a.Group?.Color:X6}]{(a.IsActive ? "" : " (inactive)")}");
}
