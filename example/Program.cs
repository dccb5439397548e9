// The start: loads the plugins through the host stand-in's loader and runs one host action.
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var dataDir = Environment.GetEnvironmentVariable("HOST_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "host");
using var loader = PluginLoader.Load(AppContext.BaseDirectory, dataDir);

switch (args.FirstOrDefault())
{
    case "plugins":
        foreach (var line in loader.Describe())
            Console.WriteLine(line);
        return 0;
    case "document" when args.Length >= 3:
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
    default:
        Console.Error.WriteLine("""
            usage: example plugins
                   example document <process> <title> [<major version> [<process id> [<window handle>]]]
            """);
        return 2;
}
