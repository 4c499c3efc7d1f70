/*
 * Holds the server's product and launch-ticket JSON shapes and starts product executables,
 * tracking one process per product name. The launch ticket is passed over standard input, and a
 * shared lock guards the running-process map, the authorization callbacks and process start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AldeNix.Loader.Services;

public sealed class ServerProduct
{
    public int Id { get; set; }
    /// <summary>
    /// Properties marked JsonRequired must be present in the JSON or deserialization throws;
    /// ExpiresAt must be present but may be null.
    /// </summary>
    [JsonRequired] public int Revision { get; set; }
    [JsonRequired] public string Name { get; set; } = "";
    [JsonRequired] public string Prefix { get; set; } = "";
    [JsonRequired] public string Status { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string? UpdateNotes { get; set; }
    [JsonIgnore] public string DisplayVersion => string.IsNullOrWhiteSpace(Version) ? "1.0" : Version.Trim();
    [JsonIgnore] public bool HasUpdateNotes => !string.IsNullOrWhiteSpace(UpdateNotes);
    public string? PackageSha256 { get; set; }
    public long? PackageSize { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? ImageUrl { get; set; }
    [JsonRequired] public bool PackageAvailable { get; set; }
    [JsonRequired] public bool LicenseActive { get; set; }
    [JsonRequired] public bool LicenseRevoked { get; set; }
    [JsonRequired] public DateTimeOffset? ExpiresAt { get; set; }
    public bool Authorized => LicenseActive && !LicenseRevoked;
    /// <summary>
    /// Status must be exactly "Updated", with case counted, in addition to an active, unrevoked
    /// license.
    /// </summary>
    public bool LaunchAllowed => Authorized && Status == "Updated";
    /// <summary>
    /// A missing PackageSha256 leaves a trailing colon, for example "abc:7:".
    /// </summary>
    public string Identity => Prefix + ":" + Revision + ":" + PackageSha256;
}

public sealed class ProductsResponse
{
    [JsonRequired] public bool Success { get; set; }
    public string? Reason { get; set; }
    [JsonRequired] public ServerProduct[] Products { get; set; } = [];
}

public sealed class LaunchTicketResponse
{
    [JsonRequired] public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Ticket { get; set; }
    public string? Product { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? ServerUtc { get; set; }
}

public sealed class ProductLauncher
{
    private readonly LoaderConfiguration _configuration;
    /// <summary>
    /// Product keys ignore case, so "Foo" and "foo" share one entry.
    /// </summary>
    private readonly Dictionary<string, Process> _running = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    public ProductLauncher(LoaderConfiguration configuration) => _configuration = configuration;
    public bool Configured(string product) => _configuration.ProductExecutables.TryGetValue(product, out var path) && !string.IsNullOrWhiteSpace(path);
    public bool IsRunning(string product)
    {
        lock (_sync) return _running.TryGetValue(product, out var p) && !p.HasExited;
    }
    public void Launch(string product, string path, string ticket, Func<bool> authorized)
    {
        lock (_sync)
        {
            // The authorization callback runs inside the lock, so the check and the start cannot
            // interleave with StopUnauthorized.
            if (!authorized()) throw new InvalidOperationException("Product launching is locked.");
            // A product that is still running is left alone, and it gets no new ticket.
            if (_running.TryGetValue(product, out var current) && !current.HasExited) return;
            var info = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)!,RedirectStandardInput = true, CreateNoWindow = true };
            // The flag tells the product to read the ticket from standard input, which keeps it
            // off the command line.
            info.ArgumentList.Add("--loader-ticket-stdin");
            var process = Process.Start(info) ?? throw new InvalidOperationException("Unable to start this product.");
            try
            {
                process.StandardInput.WriteLine(ticket);
                // Closing the input marks the end of the ticket for the child.
                process.StandardInput.Close();
            }
            catch
            {
                try { process.Kill(); } catch { }
                process.Dispose();
                throw new InvalidOperationException("Unable to deliver product launch authorization.");
            }
            // Only an exited earlier process can be here at this point, and its handle is disposed
            // before being replaced.
            if (_running.Remove(product, out var old)) old.Dispose();
            _running.Add(product, process);
        }
    }
    public void ReleaseOwnership(string product)
    {
        lock (_sync)
        {
            // Drops tracking and the handle without stopping the process, so StopUnauthorized will
            // no longer affect it.
            if (!_running.Remove(product, out var process)) throw new InvalidOperationException("The launched product is not available.");
            process.Dispose();
        }
    }
    public void StopUnauthorized(Func<string, bool> authorized)
    {
        lock (_sync)
        {
            var failed = false;
            // One failed kill does not stop the loop; an entry whose kill or check throws stays in
            // the map, and a single error is raised after every entry has been tried.
            foreach (var item in _running.ToArray()) if (!authorized(item.Key)) { try { if (!item.Value.HasExited) item.Value.Kill(); item.Value.Dispose(); _running.Remove(item.Key); } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { failed = true; } }
            if (failed) throw new InvalidOperationException("Unable to stop a launched product; close it manually.");
        }
    }
}
