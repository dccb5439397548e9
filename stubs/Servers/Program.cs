// Stand-in for the web services that the calendar timelines call. It serves what the JSON data
// file that it is given holds, filtered by each request.
//   dotnet run --project stubs/Servers -- <data.json> --urls http://127.0.0.1:5080
using Servers;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Servers <data.json> [--urls <address>]");
    return 2;
}

await StandInServers.Build(args[0], args[1..]).RunAsync();
return 0;
