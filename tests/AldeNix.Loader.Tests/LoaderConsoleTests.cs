/*
 * Drives the whole loader through its console against a StubServer, typing input lines as a user
 * would and checking the printed output, the files under a per-test data folder and the product
 * processes left running. Each test starts its own server with `using`, so it is disposed when the
 * test ends. LaunchDemo is the shared setup: it puts a product script in place, signs in and
 * launches demo. RunningProducts finds product processes by scanning /proc, so these tests rely on
 * Linux.
 */
using System.Text.Json.Nodes;
using AldeNix.Loader.Services;

namespace AldeNix.Loader.Tests;

/// <summary>
/// The loader's whole run against the server stand-in, typed into as a user would.
/// </summary>
public class LoaderConsoleTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh, empty data
    /// folder.
    /// </summary>
    private readonly string _data = Helpers.TempFolder();
    private string Credentials => Path.Combine(_data, "credentials.json");
    /// <summary>
    /// The launched product writes the ticket it was given to this file, so a non-empty file shows
    /// the launch got through.
    /// </summary>
    private string Ticket => Path.Combine(_data, "executables", "demo", "ticket.txt");

    /// <summary>Puts the product stand-in in place, signs in, types the given commands, launches demo and waits until the product has its ticket.</summary>
    private async Task<LoaderRun> LaunchDemo(string remember, params string[] before)
    {
        // The script is saved under the name demo.exe, at the path the loader resolves for the
        // demo product.
        Helpers.Executable(Path.Combine(_data, "executables", "demo", "demo.exe"), File.ReadAllText(Path.Combine(Helpers.Root, "stubs", "product.sh")));
        // The inputs are the username, the password and the answer to the remember prompt, then
        // any extra commands, then the launch.
        var run = new LoaderRun(_data, ["demo", "demo-password", remember, .. before, "launch demo"]);
        // Read gives "" while the file is still missing, so polling for a non-empty ticket cannot
        // throw before the product writes it.
        await Helpers.Until(() => Read(Ticket).Length > 0, () => run.Output);
        return run;
    }

    /// <summary>Process ids of the product stand-ins started from this test's folder.</summary>
    private int[] RunningProducts() => Directory.GetDirectories("/proc")
        .Where(d => int.TryParse(Path.GetFileName(d), out _) && Read(Path.Combine(d, "cmdline")).Contains(_data))
        .Select(d => int.Parse(Path.GetFileName(d))).ToArray();

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a missing
    /// file or a /proc entry whose process has exited reads as "".
    /// </summary>
    private static string Read(string path) { try { return File.ReadAllText(path); } catch (IOException) { return ""; } }

    [Fact]
    public async Task Sign_in_is_remembered_and_the_next_start_uses_it()
    {
        using var server = new StubServer();
        // The opening inputs are a failed attempt that must bring up the missing_data message. The
        // later ones sign in and answer y, which is what makes the credentials file get written.
        var first = new LoaderRun(_data, "", "x", "n", "demo", "demo-password", "y");
        await first.Shows("Signed in as demo.");
        Assert.Equal(0, await first.End());
        Assert.Contains(ApiMessages.For("missing_data"), first.Output);
        Assert.Contains("demo: Lifetime", first.Output);
        Assert.Contains("Demo (demo) 1.2: Updated - Faster start.", first.Output);
        Assert.True(File.Exists(Credentials));

        // No input is given, so the run can pass only by reusing the saved sign-in without ever
        // asking for a username.
        var second = new LoaderRun(_data);
        Assert.Equal(0, await second.End());
        Assert.Contains("Signed in as demo.", second.Output);
        Assert.DoesNotContain("Username:", second.Output);
    }

    [Fact]
    public async Task Launch_hands_the_product_its_ticket_and_exit_leaves_it_running()
    {
        using var server = new StubServer();
        // Launching the unknown product nope first must only print invalid_product and must not
        // stop the later demo launch.
        var run = await LaunchDemo("n", "launch nope");
        // The ticket is exactly 48 uppercase hex digits, which is 24 bytes, followed by a single
        // newline.
        Assert.Matches("^[0-9A-F]{48}\n$", Read(Ticket));
        Assert.Contains(ApiMessages.For("invalid_product"), run.Output);
        run.Type("exit");
        Assert.Equal(0, await run.Exit.WaitAsync(TimeSpan.FromSeconds(30)));
        var products = RunningProducts();
        Assert.Single(products);
        // Exit leaves the product running, so the test kills it itself.
        System.Diagnostics.Process.GetProcessById(products[0]).Kill();
    }

    [Fact]
    public async Task Activation_adds_the_key_product_once()
    {
        using var server = new StubServer();
        // The same key is activated twice. The second attempt must be refused, while the product
        // from the first stays listed as Active.
        var run = new LoaderRun(_data, "demo", "demo-password", "n", "activate SAMPLE-0001-30DAYS", "activate SAMPLE-0001-30DAYS");
        await run.Shows(ApiMessages.For("key_already_used"));
        Assert.Equal(0, await run.End());
        Assert.Contains("sample: Active", run.Output);
    }

    [Fact]
    public async Task Sign_out_stops_products_and_forgets_the_sign_in()
    {
        using var server = new StubServer();
        // Answering y saves the credentials, so the check below shows that sign-out deletes them.
        var run = await LaunchDemo("y");
        run.Type("signout");
        await run.Shows("Signed out.\nUsername: ");
        Assert.False(File.Exists(Credentials));
        await Helpers.Until(() => RunningProducts().Length == 0);
        Assert.Equal(0, await run.End());
    }

    [Fact]
    public async Task A_prohibited_process_blocks_the_device_and_clears_the_loader_data()
    {
        using var server = new StubServer();
        var run = await LaunchDemo("y");
        var debugger = Path.Combine(Helpers.TempFolder(), "x64dbg");
        // A copy of sleep under a prohibited name produces a process that the loader's watch
        // should match.
        File.Copy("/bin/sleep", debugger);
        File.SetUnixFileMode(debugger, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var process = Helpers.Start(debugger, "60");
        // The finally kills the fake process even if the loader never exits and the wait times
        // out.
        try { Assert.Equal(1, await run.Exit.WaitAsync(TimeSpan.FromSeconds(60))); }
        finally { process.Kill(); }
        Assert.Contains("A prohibited program is running: x64dbg. This device is blocked and the account disabled.", run.Output);
        Assert.Empty(RunningProducts());
        Assert.False(File.Exists(Credentials));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_data, "executables")));

        // A fresh run against the same server still ends with 1 and never passes the device check,
        // so the block outlasts the cleared local data.
        var next = new LoaderRun(_data);
        Assert.Equal(1, await next.End());
        Assert.DoesNotContain("Device check passed.", next.Output);
    }

    [Fact]
    public async Task A_newer_release_is_downloaded_and_verified_before_the_helper_starts()
    {
        // The shipped server data is copied and its release is raised to 1.0.1 with a minimum of
        // 1.0.0, so this loader sees a newer release to fetch.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Helpers.Root, "stubs", "server", "data.json")))!;
        data["release"] = new JsonObject { ["version"] = "1.0.1", ["minimumVersion"] = "1.0.0", ["file"] = Helpers.Built("tests/TinyExe", "TinyExe.dll") };
        var dataFile = Path.Combine(Helpers.TempFolder(), "data.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        using var server = new StubServer(dataFile);

        var run = new LoaderRun(_data);
        Assert.Equal(0, await run.End());
        Assert.Contains("Updating the loader to 1.0.1...", run.Output);
        Assert.Contains("Downloading loader 1.0.1: 100", run.Output);
        Assert.Contains("Run the published loader EXE to update it.", run.Output);
        Assert.Contains("Device check passed.", run.Output);
        // The staged update must be byte-identical to the served file. The run still goes on to
        // the device check, which shows that staging does not end it.
        var staged = Assert.Single(Directory.GetFiles(Path.Combine(_data, "loader-updates"), "loader.new.exe", SearchOption.AllDirectories));
        Assert.Equal(File.ReadAllBytes(Helpers.Built("tests/TinyExe", "TinyExe.dll")), File.ReadAllBytes(staged));
    }
}
