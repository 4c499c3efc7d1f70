/*
 * Unit tests for the loader's services, each checked directly without a server: configuration
 * lookup, saved sign-in storage, cleanup after a block, the prohibited-process watch, product
 * launching, self-update verification and replacement, and the rules for product status and API
 * messages. Several tests start real processes (sleep or a shell script), so they need a Unix-like
 * system, and they kill those processes in finally blocks or at the end.
 */
using System.Diagnostics;
using System.Text.Json;
using AldeNix.Loader.Services;

namespace AldeNix.Loader.Tests;

public class ServiceTests
{
    [Fact]
    public void Configuration_loads_the_shipped_lists_and_looks_products_up_ignoring_case()
    {
        var configuration = LoaderConfiguration.Load();
        Assert.Contains("x64dbg", configuration.ProhibitedProcesses);
        // The keys "DEMO" and "Demo" differ in case from "demo", so both lookups show that product
        // names are matched ignoring case.
        Assert.Equal("demo/demo.exe", configuration.ProductExecutables["DEMO"]);
        Assert.Equal("demo.exe", configuration.ProductEntryPoints["Demo"]);
        Assert.True(new ProductLauncher(configuration).Configured("Demo"));
    }

    [Fact]
    public async Task Saved_sign_in_round_trips_and_an_unreadable_record_is_deleted()
    {
        var path = Path.Combine(Helpers.TempFolder(), "credentials.json");
        var storage = new CredentialStorageService(path);
        await storage.SaveCredentialsAsync("demo", "secret", default);
        // The file must not hold the password in plain text, yet loading must give back the same
        // username and password.
        Assert.DoesNotContain("secret", File.ReadAllText(path));
        Assert.Equal(new CredentialStorageService.Credentials("demo", "secret"), await storage.LoadCredentialsAsync(default));

        // The first text is malformed JSON. The second has the saved record's shape but a
        // protected password that cannot be read back. Both must throw InvalidDataException and
        // delete the file, so a bad record does not come back on the next load.
        var otherKey = JsonSerializer.Serialize(new { username = "demo", protectedPassword = Convert.ToBase64String(new byte[64]), rememberPassword = true });
        foreach (var unreadable in new[] { "{not json", otherKey })
        {
            File.WriteAllText(path, unreadable);
            await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadCredentialsAsync(default));
            Assert.False(File.Exists(path));
        }

        await storage.SaveCredentialsAsync("demo", "secret", default);
        await storage.ClearCredentialsAsync(default);
        // After clearing, loading gives null rather than throwing.
        Assert.Null(await storage.LoadCredentialsAsync(default));
    }

    [Fact]
    public void Block_cleanup_removes_logs_and_empties_executables_but_keeps_config()
    {
        var root = Helpers.TempFolder();
        foreach (var file in new[] { "Logs/a.log", "executables/demo/demo.exe", "executables/config/settings.json" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "x");
        }
        Assert.True(new BlockCleanupService(root).Cleanup());
        Assert.False(Directory.Exists(Path.Combine(root, "Logs")));
        // Logs is removed outright, and executables is emptied except for its config folder.
        Assert.Equal([Path.Combine(root, "executables", "config")], Directory.GetFileSystemEntries(Path.Combine(root, "executables")));
        // The filesystem root is refused at construction, before any cleanup can run on it.
        Assert.Throws<ArgumentException>(() => new BlockCleanupService(Path.GetPathRoot(root)));
    }

    [Fact]
    public async Task Process_watch_names_a_running_prohibited_process()
    {
        using var sleep = Helpers.Start("sleep", "30");
        try
        {
            // The entry carries a directory, an .exe suffix and different case, yet it matches the
            // running sleep, so only the bare name is compared.
            var monitor = new ProcessMonitorService(["/usr/bin/SLEEP.exe"]);
            Assert.Equal("sleep", monitor.FindRunning());
            string? reported = null;
            // The ten-second limit only passes if the watch finishes once it has reported a match.
            // The second argument of the callback is ignored here.
            await monitor.MonitorAsync((name, _) => { reported = name; return Task.CompletedTask; }, default).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("sleep", reported);
            Assert.Null(new ProcessMonitorService(["no-such-program"]).FindRunning());
        }
        finally { sleep.Kill(); }
    }

    [Fact]
    public async Task Product_launch_sends_the_ticket_on_stdin_and_is_stopped_or_released()
    {
        var folder = Helpers.TempFolder();
        var product = Path.Combine(folder, "product.exe");
        // The script records its pid ($$) and arguments in args.txt and copies stdin into
        // stdin.txt, then execs sleep under the same pid. The relative paths only land in the
        // folder if the product is started in its own directory.
        Helpers.Executable(product, "#!/bin/sh\necho $$ \"$@\" > args.txt\ncat > stdin.txt\nexec sleep 30\n");
        var launcher = new ProductLauncher(new LoaderConfiguration());
        var authorized = true;

        launcher.Launch("demo", product, "TICKET-1", () => authorized);
        await Helpers.Until(() => File.Exists(Path.Combine(folder, "stdin.txt")) && File.ReadAllText(Path.Combine(folder, "stdin.txt")) == "TICKET-1\n");
        // The ticket must arrive on stdin only, never among the arguments.
        Assert.DoesNotContain("TICKET-1", File.ReadAllText(Path.Combine(folder, "args.txt")));
        Assert.True(launcher.IsRunning("demo"));
        using var first = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "args.txt")).Split(' ')[0]));
        authorized = false;
        // The check is false at this point, so launching is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => launcher.Launch("other", product, "TICKET-2", () => authorized));
        // The predicate now returns false for every product, so demo is stopped and its process
        // must exit within ten seconds.
        launcher.StopUnauthorized(_ => authorized);
        Assert.False(launcher.IsRunning("demo"));
        Assert.True(first.WaitForExit(10_000));

        File.Delete(Path.Combine(folder, "args.txt"));
        launcher.Launch("demo", product, "TICKET-3", () => true);
        // Waiting for a space relies on the launcher passing at least one argument, so that the
        // pid is followed by more text once the line is complete.
        await Helpers.Until(() => File.Exists(Path.Combine(folder, "args.txt")) && File.ReadAllText(Path.Combine(folder, "args.txt")).Contains(' '));
        using var second = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "args.txt")).Split(' ')[0]));
        // Releasing ownership only stops tracking: the process keeps running, and the test has to
        // kill it.
        launcher.ReleaseOwnership("demo");
        Assert.False(launcher.IsRunning("demo"));
        Assert.False(second.HasExited);
        second.Kill();
    }

    private static async Task<(string Path, LoaderRelease Release)> Release()
    {
        var path = Path.Combine(Helpers.TempFolder(), "loader.new.exe");
        File.Copy(Helpers.Built("tests/TinyExe", "TinyExe.dll"), path);
        // The release record uses the copied file's real size and SHA-256, so it matches that file
        // exactly.
        return (path, new LoaderRelease("1.0.1", "1.0.0", new FileInfo(path).Length, await LoaderSelfUpdater.HashAsync(path, default)));
    }

    [Fact]
    public async Task Self_update_verifies_the_release_executable()
    {
        var (path, release) = await Release();
        await LoaderSelfUpdater.VerifyAsync(path, release, default);
        // Changing only the hash is enough to make verification fail.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LoaderSelfUpdater.VerifyAsync(path, release with { Sha256 = new string('0', 64) }, default));
        Assert.Contains("verification failed", error.Message);

        var text = Path.Combine(Helpers.TempFolder(), "notes.txt");
        File.WriteAllText(text, new string('x', 300));
        // The size and hash are made to match the text file, so the only reason left to reject it
        // is its format. The built DLL passes because a .NET assembly is a Windows PE file.
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => LoaderSelfUpdater.VerifyAsync(text, release with { Size = 300, Sha256 = LoaderSelfUpdater.HashAsync(text, default).Result }, default));
        Assert.Contains("not a Windows executable", error.Message);
    }

    [Fact]
    public async Task Self_update_replaces_the_loader_and_restores_it_when_the_launch_fails()
    {
        var (staged, release) = await Release();
        var target = Path.Combine(Helpers.TempFolder(), "loader.exe");
        File.WriteAllText(target, "old loader");
        var original = await LoaderSelfUpdater.HashAsync(target, default);

        // When the launch callback throws, the IOException reaches the caller and the target keeps
        // its old contents.
        await Assert.ThrowsAsync<IOException>(() => LoaderSelfUpdater.ReplaceAsync(staged, target, original, release, _ => throw new IOException("no start"), default));
        Assert.Equal("old loader", File.ReadAllText(target));

        string? launched = null;
        await LoaderSelfUpdater.ReplaceAsync(staged, target, original, release, path => { launched = path; return Task.CompletedTask; }, default);
        Assert.Equal(target, launched);
        Assert.Equal(File.ReadAllBytes(staged), File.ReadAllBytes(target));
        // On success the callback gets the target path, and no backup or staged copy is left
        // beside the target.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public void Rules_for_product_status_credential_failures_and_messages()
    {
        // Dates a day either side of now keep the expired and active cases well clear of the
        // current time.
        var past = DateTimeOffset.UtcNow.AddDays(-1);
        var future = DateTimeOffset.UtcNow.AddDays(1);
        var cases = new (AccountProduct Product, string Status, bool Authorized)[]
        {
            (new("p", "k", true, true, null), "Revoked", false),
            (new("p", "k", false, false, future), "Expired", false),
            (new("p", "k", true, false, past), "Expired", false),
            (new("p", "k", true, false, null), "Lifetime", true),
            (new("p", "k", true, false, future), "Active", true),
        };
        foreach (var (product, status, authorized) in cases)
            Assert.Equal((status, authorized), (product.Status, product.Authorized));

        Assert.True(new ApiFailure("unauthorized").InvalidCredentials);
        Assert.True(new ApiFailure("device_mismatch").InvalidCredentials);
        // Only the unauthorized and device_mismatch codes count as invalid credentials, so a
        // network failure does not.
        Assert.False(new ApiFailure("network").InvalidCredentials);

        Assert.Equal("This activation key has already been used.", ApiMessages.For("key_already_used"));
        // A code with no match, as here, gets the generic retry message.
        Assert.Equal("The authentication server returned an unexpected response. Please retry.", ApiMessages.For("Invalid_Key"));
    }
}
