/*
 * Checks three document retrievers through the host. Revu reads a recent-documents file that the
 * test writes in its binary layout. Explorer takes the folder from the window title. Inventor
 * fails because the program is not running, and the failure is logged.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Tests;

public class DocumentRetrieverTests : HostFixture
{
    private DocumentInfo Ask(string process, string title, int? major = null)
        => Loader.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProductMajorPart = major, ProcessId = 1 });

    [Fact]
    public void Load_runs_the_configurators_and_registers_the_retrievers()
    {
        var lines = Loader.Describe().ToArray();
        foreach (var name in new[] { "BluebeamRevu.BluebeamRevuPluginServiceConfigurator", "FileExplorer.FileExplorerPluginServiceConfigurator", "AutoDeskInventor.AutoDeskInventorPluginServiceConfigurator" })
            Assert.Contains($"configurator Plugins.{name}", lines);
        foreach (var name in new[] { "BluebeamRevu.BluebeamRevuRetriever", "FileExplorer.FileExplorerRetriever", "AutoDeskInventor.InventorRetriever" })
            Assert.Contains(lines, l => l.StartsWith($"document retriever Plugins.{name} "));
    }

    [Fact]
    public void Revu_answers_the_latest_recorded_document_that_the_title_names()
    {
        // The version folder must match the product major version sent with the request; an ask
        // without a version, or from another process, answers null.
        var folder = Directory.CreateDirectory(Path.Combine(AppDataDir, @"Bluebeam Software\Revu\20")).FullName;
        // Two header values and a count of three, then for each entry the directory, file name and
        // last-opened ticks among other fields. BinaryWriter prefixes each string with its length.
        using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "RecentDocumentList.dat")), Encoding.UTF8))
        {
            writer.Write(1u);
            writer.Write(42L);
            writer.Write(3u);
            foreach (var (dir, file, day) in new[] { (@"C:\old", "Plan A.pdf", 1), (@"C:\jobs", "Plan A.pdf", 5), (@"C:\jobs", "Site B.pdf", 2) })
            {
                writer.Write(0L);
                writer.Write(true);
                writer.Write(dir);
                writer.Write(file);
                writer.Write(new DateTime(2026, 1, day).Ticks);
                writer.Write(1);
                writer.Write("title");
                writer.Write(" author ");
            }
        }

        // Plan A is listed twice; the entry from the 5th is later than the one from the 1st, so
        // C:\jobs wins. The title may name the file before or after the " - ".
        var document = Ask("Revu.exe", "Bluebeam Revu - Plan A", 20);

        Assert.Equal(Path.Combine(@"C:\jobs", "Plan A.pdf"), document.DocumentName);
        Assert.Equal("Plan A.pdf", document.DocumentGroupName);
        Assert.Equal("Site B.pdf", Ask("Revu.exe", "Site B - Markups Modified", 20).DocumentGroupName);
        Assert.Null(Ask("Revu.exe", "Bluebeam Revu - Unknown", 20));
        Assert.Null(Ask("Revu.exe", "Bluebeam Revu - Plan A"));
        Assert.Null(Ask("Acrobat.exe", "Bluebeam Revu - Plan A", 20));
    }

    [Fact]
    public void Revu_logs_a_missing_list_file_once()
    {
        // No folder exists for version 21; two asks must log the missing list only once.
        Assert.Null(Ask("Bluebeam Revu x64.exe", "Revu - Plan A", 21));
        Assert.Null(Ask("Bluebeam Revu x64.exe", "Revu - Plan A", 21));

        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("RecentDocumentList NOT FOUND"));
    }

    [Theory]
    [InlineData(@"C:\Users\me\Documents", @"C:\Users\me\Documents")]
    [InlineData(@"\\server\share\jobs", @"\\server\share\jobs")]
    [InlineData("Documents", null)]
    public void Explorer_answers_the_folder_that_the_title_shows(string title, string? expected)
    {
        Assert.Equal(expected, Ask("explorer.exe", title)?.DocumentName);
    }

    [Fact]
    public void Inventor_not_running_is_logged_and_the_host_goes_on()
    {
        // The failure comes back as null rather than an exception; the log holds the retriever's
        // name and the COM error code.
        Assert.Null(Ask("Inventor", "Part1.ipt"));

        Assert.Contains("Plugins.AutoDeskInventor.InventorRetriever failed", Log.ToString());
        Assert.Contains("0x800401E3", Log.ToString());
    }
}
