/*
 * Downloads, checks and installs a new build of the running loader through a helper copy of itself
 * in a per-update cache folder. PrepareAsync stages and verifies the download. StartHelperAsync
 * copies the current EXE as updater.exe, writes an update.json plan and waits until the helper
 * writes "ready". The helper runs ApplyPlanAsync: it waits for the parent to exit and, only if a
 * "commit" file exists, calls ReplaceAsync to swap the EXE and start the new loader. The new
 * loader calls AcknowledgeStartup to confirm it started. Every step re-runs VerifyAsync and
 * RejectLinks because the files can change between steps.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AldeNix.Loader.Services;

public sealed class LoaderSelfUpdater
{
    /// <summary>
    /// Only major.minor.build are kept, so this compares directly with the three-part versions that
    /// TryVersion accepts.
    /// </summary>
    public static Version CurrentVersion => new(Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));
    public static bool TryVersion(string text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (text.Length is < 5 or > 32 || text.Split('.').Length != 3 || !text.All(c => char.IsAsciiDigit(c) || c == '.') || !Version.TryParse(text, out var parsed)) return false;
        version = parsed;
        return true;
    }
    public string CacheRoot { get; }
    /// <summary>
    /// The root is made absolute once, so the StartsWith containment checks elsewhere compare
    /// normalized paths.
    /// </summary>
    public LoaderSelfUpdater(string? root = null) => CacheRoot = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeNix", "loader-updates"));
    public async Task<string> PrepareAsync(LoaderRelease release, Func<string, CancellationToken, Task> download, CancellationToken token)
    {
        Directory.CreateDirectory(CacheRoot); RejectLinks(CacheRoot);
        // A fresh GUID folder per attempt keeps concurrent or leftover updates from sharing
        // loader.new.exe, update.json or the marker files.
        var folder = Path.Combine(CacheRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        var staged = Path.Combine(folder, "loader.new.exe");
        // The download callback only has to write to the given path; the size, hash and PE checks
        // happen here before the path is handed back.
        try { await download(staged, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); await VerifyAsync(staged, release, token).ConfigureAwait(false); return staged; }
        catch { try { if (File.Exists(staged)) File.Delete(staged); if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); } catch (IOException) { } throw; }
    }
    /// <summary>
    /// Needs the process to run as a real .exe, because that file is both copied as the helper and
    /// later replaced.
    /// </summary>
    public async Task StartHelperAsync(string staged, LoaderRelease release, CancellationToken token)
    {
        var target = Path.GetFullPath(Environment.ProcessPath ?? throw new InvalidOperationException("Unable to find the running loader."));
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Run the published loader EXE to update it.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(staged))!;
        // Appending the separator stops a sibling folder such as "loader-updates2" from passing as
        // being inside the cache root.
        if (!folder.StartsWith(Path.TrimEndingDirectorySeparator(CacheRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid update cache.");
        RejectLinks(folder); RejectLinks(target); await VerifyAsync(staged, release, token).ConfigureAwait(false);
        // This hash is stored in the plan so that ReplaceAsync can refuse to overwrite an
        // installed EXE that changed after this point.
        var hash = await HashAsync(target, token).ConfigureAwait(false);
        var helper = Path.Combine(folder, "updater.exe"); var planFile = Path.Combine(folder, "update.json");
        File.Copy(target, helper, false);
        await File.WriteAllTextAsync(planFile, JsonSerializer.Serialize(new LoaderUpdatePlan(target, staged, Environment.ProcessId, hash, release)), token).ConfigureAwait(false);
        // Creating and deleting an empty file beside the target confirms its directory is writable
        // before the helper starts, so a permission failure shows up here and not inside the
        // helper.
        var probe = target + "." + Guid.NewGuid().ToString("N") + ".probe"; await File.WriteAllTextAsync(probe, "", token).ConfigureAwait(false); File.Delete(probe);
        var info = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder };
        info.ArgumentList.Add("--apply-loader-update"); info.ArgumentList.Add(planFile);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Unable to start the loader updater.");
        var ready = Path.Combine(folder, "ready");
        // Polls for up to about 15 seconds (150 × 100 ms); if the helper exits early, it rejected
        // the plan.
        for (var i = 0; i < 150; i++) { token.ThrowIfCancellationRequested(); if (File.Exists(ready)) return; if (process.HasExited) throw new InvalidOperationException("The loader updater could not prepare the replacement."); await Task.Delay(100, token).ConfigureAwait(false); }
        throw new InvalidOperationException("The loader updater did not respond.");
    }
    public static async Task ApplyPlanAsync(string planFile)
    {
        planFile = Path.GetFullPath(planFile); RejectLinks(planFile);
        var folder = Path.GetDirectoryName(planFile)!;
        // The helper only accepts a plan named update.json that sits in its own folder, which is
        // the layout StartHelperAsync creates.
        if (!string.Equals(Path.GetDirectoryName(Environment.ProcessPath), folder, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(planFile) != "update.json") throw new InvalidOperationException("Invalid updater plan.");
        if (new FileInfo(planFile).Length > 16 * 1024) throw new InvalidOperationException("Invalid updater plan.");
        var plan = JsonSerializer.Deserialize<LoaderUpdatePlan>(await File.ReadAllTextAsync(planFile)) ?? throw new InvalidOperationException("Invalid updater plan.");
        // A ParentPid equal to its own PID is rejected, because the helper would otherwise wait on
        // itself.
        if (Path.GetFullPath(plan.Staged) != Path.Combine(folder, "loader.new.exe") || !Path.IsPathFullyQualified(plan.Target) || !plan.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || plan.ParentPid == Environment.ProcessId) throw new InvalidOperationException("Invalid updater paths.");
        RejectLinks(plan.Target); await VerifyAsync(plan.Staged, plan.Release, CancellationToken.None);
        using var parent = Process.GetProcessById(plan.ParentPid);
        // Makes sure the PID still belongs to the loader at the target path and not to an
        // unrelated process that got the same PID.
        if (!string.Equals(parent.MainModule?.FileName, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Updater parent does not match the target.");
        await File.WriteAllTextAsync(Path.Combine(folder, "ready"), "");
        // Waits at most 60 seconds; on timeout WaitForExitAsync throws an
        // OperationCanceledException, so nothing is replaced.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60))) await parent.WaitForExitAsync(timeout.Token);
        // Without a "commit" file the helper exits quietly and leaves the staged files, because
        // this method never creates that file.
        if (!File.Exists(Path.Combine(folder, "commit"))) return;
        await ReplaceAsync(plan.Staged, plan.Target, plan.OriginalSha256, plan.Release, async path =>
        {
            var acknowledgement = Path.Combine(folder, "started");
            var info = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
            info.ArgumentList.Add("--loader-update-ready"); info.ArgumentList.Add(acknowledgement);
            using var child = Process.Start(info) ?? throw new InvalidOperationException("Unable to restart the loader.");
            try
            {
                for (var i = 0; i < 300; i++)
                {
                    // Startup only counts when the "started" file contains this child's PID, which
                    // AcknowledgeStartup writes, so a stale marker from another process does not
                    // count.
                    if (File.Exists(acknowledgement) && await File.ReadAllTextAsync(acknowledgement) == child.Id.ToString()) return;
                    if (child.HasExited) throw new InvalidOperationException("The updated loader exited before startup completed.");
                    await Task.Delay(100);
                }
                throw new InvalidOperationException("The updated loader did not confirm startup.");
            }
            catch
            {
                // Killing a child that did not confirm startup lets ReplaceAsync's rollback put
                // the old EXE back, since that file is no longer in use.
                if (!child.HasExited) { child.Kill(); await child.WaitForExitAsync(); }
                throw;
            }
        }, CancellationToken.None);
        // Cleanup is best-effort; updater.exe and the folder itself are not removed here.
        try { File.Delete(plan.Staged); File.Delete(planFile); File.Delete(Path.Combine(folder, "ready")); File.Delete(Path.Combine(folder, "commit")); File.Delete(Path.Combine(folder, "started")); } catch (IOException) { }
    }
    public static void AcknowledgeStartup(string marker)
    {
        marker = Path.GetFullPath(marker);
        var folder = Path.GetDirectoryName(marker)!;
        // The marker is only accepted as a file named "started" in a folder under the default
        // cache root that still holds an update.json.
        if (!folder.StartsWith(Path.TrimEndingDirectorySeparator(new LoaderSelfUpdater().CacheRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(marker) != "started" || !File.Exists(Path.Combine(folder, "update.json"))) throw new InvalidOperationException("Invalid updater acknowledgement.");
        RejectLinks(folder); RejectLinks(marker); File.WriteAllText(marker, Environment.ProcessId.ToString());
    }
    public static async Task ReplaceAsync(string staged, string target, string originalHash, LoaderRelease release, Func<string, Task> launch, CancellationToken token)
    {
        staged = Path.GetFullPath(staged); target = Path.GetFullPath(target);
        // Rejecting an identical source and target keeps the move sequence below from moving a
        // file onto itself.
        if (staged.Equals(target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Update source and target must differ.");
        RejectLinks(staged); RejectLinks(target);
        if (!string.Equals(await HashAsync(target, token), originalHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The installed loader changed while updating.");
        await VerifyAsync(staged, release, token);
        // The candidate and backup are placed beside the target, so the later File.Move calls stay
        // inside one directory.
        var candidate = target + "." + Guid.NewGuid().ToString("N") + ".new";
        var backup = target + "." + Guid.NewGuid().ToString("N") + ".old";
        var movedOld = false; var installed = false; var started = false;
        try
        {
            File.Copy(staged, candidate, false); await VerifyAsync(candidate, release, token);
            // The target is checked for links again just before the move, because it may have
            // changed during the copy and verification.
            token.ThrowIfCancellationRequested(); RejectLinks(target); File.Move(target, backup); movedOld = true;
            File.Move(candidate, target); installed = true;
            await launch(target).ConfigureAwait(false); started = true;
        }
        catch { if (installed && !started) File.Delete(target); if (movedOld && !started) File.Move(backup, target); throw; }
        finally { if (File.Exists(candidate)) File.Delete(candidate); if (started) { try { File.Delete(backup); } catch (IOException) { } } }
    }
    public static async Task VerifyAsync(string path, LoaderRelease release, CancellationToken token)
    {
        RejectLinks(path);
        // Size and SHA-256 must both match the release; Convert.ToHexString gives uppercase hex,
        // so the hash comparison ignores case.
        if (new FileInfo(path).Length != release.Size || !string.Equals(await HashAsync(path, token), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Loader download verification failed. Please retry.");
        using var stream = File.OpenRead(path); using var reader = new BinaryReader(stream);
        if (stream.Length < 256 || reader.ReadUInt16() != 0x5A4D) throw new InvalidOperationException("The loader download is not a Windows executable.");
        // The DWORD at 0x3C is the PE header offset; it must lie past the 64-byte DOS header and
        // leave room for the 24 bytes read after it.
        stream.Position = 0x3C; var offset = reader.ReadInt32(); if (offset < 64 || offset > stream.Length - 24) throw new InvalidOperationException("Invalid loader executable.");
        // Requires the "PE\0\0" signature followed by machine type 0x8664 (AMD64).
        stream.Position = offset; if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new InvalidOperationException("The loader update must be a Windows x64 executable.");
        // Offset 22 skips the 4-byte signature and 18 bytes of COFF header to reach the
        // Characteristics field.
        stream.Position = offset + 22; var characteristics = reader.ReadUInt16();
        // Bit 0x2000 marks a DLL and 0x0002 an executable image; a DLL, or a file without the
        // executable bit, is rejected.
        if ((characteristics & 0x2000) != 0 || (characteristics & 0x0002) == 0) throw new InvalidOperationException("The loader update must be an executable, not a library.");
        if (!TryVersion(release.Version, out var expected) || !Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var actual) || new Version(actual.Major, actual.Minor, Math.Max(0, actual.Build)) != expected)
            throw new InvalidOperationException("The downloaded loader version does not match the release.");
    }
    public static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }
    private static void RejectLinks(string path)
    {
        // Walks from the full path up to the root and checks each part that exists; missing parts
        // are skipped, so a path that does not exist yet can still pass.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Loader updates cannot use linked paths.");
    }
}
