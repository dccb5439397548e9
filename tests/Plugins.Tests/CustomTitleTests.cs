/*
 * Checks the window-title plugin through the host's loader: tests write tab-separated rules, ask
 * for the document of a made-up window and compare the group and document names it answers. Rules
 * come from a local file in the data folder, which loading fills with the built-in rules, and from
 * a common file beside the test binaries. Answers are cached per window. With the jump-list
 * setting on, the captured name is looked up in a jump-list file under the test's application-data
 * folder.
 */
using System.Reflection;
using System.Resources;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Tests;

public class CustomTitleTests : HostFixture
{
    /// <summary>
    /// The built-in rules, read from the plugin's resources; loading copies them into the local
    /// rules file, as the first test checks.
    /// </summary>
    private static readonly string DefaultRules = new ResourceManager("Plugins.CustomTitle.Resources.Resources",
        Assembly.Load("Plugins.CustomTitle")).GetString("API_readme")!;
    /// <summary>
    /// Read alongside the local rules; the rules theory writes it and deletes it in a finally so
    /// other tests do not pick it up.
    /// </summary>
    private static readonly string CommonRules = Path.Combine(AppContext.BaseDirectory, "Plugins.CustomTitle.csv");

    private string LocalRules => Path.Combine(DataDir, "Plugins", "Plugins.CustomTitle", "Plugins.CustomTitle.csv");

    private DocumentInfo Ask(string process, string title, nint handle = 1)
        => Loader.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7, WindowHandle = handle });

    private void Rules(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules)!);
        File.WriteAllText(LocalRules, string.Join(Environment.NewLine, lines));
    }

    [Fact]
    public void Load_registers_the_retriever_and_writes_the_default_rules()
    {
        var lines = Loader.Describe().ToArray();

        Assert.Contains("configurator Plugins.CustomTitle.CustomTitlePluginServiceConfigurator", lines);
        Assert.Contains("plugin Plugins.CustomTitle.CustomTitlePlugin", lines);
        Assert.Contains("document retriever Plugins.CustomTitle.CustomTitleRetreiver (call order 11)", lines);
        Assert.StartsWith("//", DefaultRules);
        Assert.Equal(DefaultRules, File.ReadAllText(LocalRules));
    }

    [Theory]
    [InlineData("grp", "proj - x", "proj", "proj")]
    [InlineData("doc", "proj - file.cs", "proj", "file.cs")]
    [InlineData("REP", "proj - notes", "[proj]", "notes.txt")]
    [InlineData("common", "Common title", "Common title", "Common title")]
    [InlineData("other", "proj - x", null, null)]
    [InlineData("//grp", "proj - x", null, null)]
    public void Rules_answer_a_group_or_a_replacement(string process, string title, string? group, string? document)
    {
        // Lines starting with // or lacking a tab are not rules, and a rule that fails lets a
        // later one for the same process answer. With one pattern, the capture that took part
        // gives both names: (z) fails on "proj - x", so both are "proj". With two patterns, the
        // first gives the group and the second the document. The replacement rule turns "proj -
        // notes" into "[proj]" and "notes.txt", and it is found for "REP" although it is written
        // "rep".
        Rules("// comments and lines without a tab are not rules", "//grp\t(.+)", "grp (.+)",
            "grp\t^nomatch (.+)$", @"grp	^(?:(z)|(\w+)) - .+$",
            @"doc	^(\w+) - 	- (.+)$",
            "rep\t^never$\t\tX", @"rep	^(\w+) - (.+)$	^(\w+) - (.+)$	[$1]	$2.txt");
        File.WriteAllText(CommonRules, "common\t(.+)");
        try
        {
            var answer = Ask(process, title);

            Assert.Equal(group, answer?.DocumentGroupName);
            Assert.Equal(document, answer?.DocumentName);
        }
        finally
        {
            File.Delete(CommonRules);
        }
    }

    [Fact]
    public void Same_window_answers_from_cache_until_title_or_handle_changes()
    {
        Rules(@"grp	^(\w+) - .+$");

        var first = Ask("grp", "proj - x");
        // The same process, title and handle give the very same instance; another handle or
        // another title gives a new one.
        Assert.Same(first, Ask("grp", "proj - x"));
        var second = Ask("grp", "proj - x", handle: 2);
        Assert.NotSame(first, second);
        Assert.Same(second, Ask("grp", "proj - x", handle: 2));
        Assert.NotSame(second, Ask("grp", "proj - y", handle: 2));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Changed_or_replaced_rules_file_is_used_by_the_next_call(bool replace)
    {
        Rules(@"edit	^(\w+) - Old$");
        Assert.Equal("a", Ask("edit", "a - Old")?.DocumentName);

        // Either overwrites the rules in place or replaces the file by a move, then waits up to
        // ten seconds for the new rule to answer. The old rule must stop answering, so the new
        // file replaces the rules rather than adding to them.
        File.WriteAllText(LocalRules + ".tmp", @"edit	^(\w+) - New$");
        if (replace)
            File.Move(LocalRules + ".tmp", LocalRules, true);
        else
            File.Copy(LocalRules + ".tmp", LocalRules, true);
        for (var deadline = DateTime.UtcNow.AddSeconds(10); Ask("edit", "b - New") is null && DateTime.UtcNow < deadline;)
            Thread.Sleep(50);

        Assert.Equal("b", Ask("edit", "b - New")?.DocumentName);
        Assert.Null(Ask("edit", "c - Old"));
    }

    [Fact]
    public void Jump_list_names_the_full_path_of_the_latest_entry_that_the_title_names()
    {
        Rules("code\t^(.+) - Editor$");
        var list = Path.Combine(Directory.CreateDirectory(Path.Combine(AppDataDir, @"Microsoft\Windows\Recent\AutomaticDestinations")).FullName,
            "5f7b5f1e01b83767.automaticDestinations-ms");
        var now = DateTime.Now;
        // report.txt.bak is the newest entry, but its file name is not the captured one, so the
        // later of the two report.txt paths should win.
        JumpListFile.Write(list, ("/docs/old/report.txt", now.AddHours(-2)), ("/docs/new/report.txt", now.AddHours(-1)), ("/docs/report.txt.bak", now));
        Loader.Settings.Set("is_jumplist_titles_retriever_enabled", true);

        var first = Ask("code", "report.txt - Editor");
        Assert.Equal(("report.txt", "/docs/new/report.txt"), (first.DocumentGroupName, first.DocumentName));
        JumpListFile.Write(list, ("/docs/newest/report.txt", DateTime.Now));
        // The window that was already answered stays cached; only a new handle reads the rewritten
        // list.
        Assert.Same(first, Ask("code", "report.txt - Editor"));
        Assert.Equal("/docs/newest/report.txt", Ask("code", "report.txt - Editor", handle: 2).DocumentName);
    }

    [Fact]
    public void Path_not_found_is_cached_after_eight_tries_and_unread_lists_never()
    {
        Rules("code\t^(.+) - Editor$");
        Loader.Settings.Set("is_jumplist_titles_retriever_enabled", true);
        var lists = Path.Combine(AppDataDir, @"Microsoft\Windows\Recent\AutomaticDestinations");

        string Tries(int tries, string name, nint handle)
        {
            for (var i = 0; i < tries; i++)
                Assert.Equal(name, Ask("code", $"{name} - Editor", handle).DocumentName);
            JumpListFile.Write(Path.Combine(Directory.CreateDirectory(lists).FullName, "5f7b5f1e01b83767.automaticDestinations-ms"),
                ($"/docs/{name}", DateTime.Now), ("/docs/seven.txt", DateTime.Now.AddHours(-8)));
            return Ask("code", $"{name} - Editor", handle).DocumentName;
        }

        // Nine misses with no list file at all still find the path once the list exists, so unread
        // lists are never cached. Eight misses against a list lacking the name keep the bare name.
        // Seven misses, run while seven.txt is listed only eight hours back, still find the new
        // entry.
        Assert.Equal("/docs/nine.txt", Tries(9, "nine.txt", 1));
        Assert.Equal("eight.txt", Tries(8, "eight.txt", 2));
        Assert.Equal("/docs/seven.txt", Tries(7, "seven.txt", 3));
    }

    [Theory]
    [InlineData("default", "mine\t(.+)", "mine\t(.+)", false)]
    [InlineData("old\t(.+)", null, "old\t(.+)", false)]
    [InlineData("old\t(.+)", "default", "old\t(.+)", false)]
    [InlineData("old\t(.+)", "mine\t(.+)", "mine\t(.+)", true)]
    public void Old_ini_is_moved_into_place_or_deleted(string old, string? local, string expected, bool oldKept)
    {
        string Text(string text) => text == "default" ? DefaultRules : text;
        var ini = Path.Combine(DataDir, "intellij-titles.ini");
        File.WriteAllText(ini, Text(old));
        if (local != null)
            Rules(Text(local));

        // Reading Loader runs the load, which handles intellij-titles.ini. Its rules move into
        // place when the local file is missing or holds the built-in rules. An ini that holds the
        // built-in rules is deleted. When both files hold custom rules, both are left.
        Assert.NotNull(Loader);
        Assert.Equal(Text(expected), File.ReadAllText(LocalRules));
        Assert.Equal(oldKept, File.Exists(ini));
    }
}
