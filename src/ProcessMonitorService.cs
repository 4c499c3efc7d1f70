/*
 * Watches running processes for any name on a prohibited list and reports the first one it finds.
 * Names are normalized to a bare file name with no ".exe", so list entries and process names
 * compare the same way, ignoring case.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
namespace AldeNix.Loader.Services;

public sealed class ProcessMonitorService
{
    private readonly HashSet<string> _names;
    public ProcessMonitorService(IEnumerable<string> prohibitedNames)
        => _names = new(prohibitedNames.Select(Normalize).Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For example, " C:\Tools\Spy.EXE " becomes "Spy".
    /// </summary>
    public static string Normalize(string name) { var n = Path.GetFileName(name.Trim()); return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n; }
    public bool Matches(string processName) => _names.Contains(Normalize(processName));
    public string? FindRunning()
    {
        if (_names.Count == 0) return null;
        string? match = null;
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
                try { var name = Normalize(p.ProcessName); if (Matches(name)) { match = name; break; } }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { continue; }
        }
        finally { foreach (var p in processes) p.Dispose(); }
        return match;
    }
    public async Task MonitorAsync(Func<string, CancellationToken, Task> onViolation, CancellationToken token)
    {
        if (_names.Count == 0) return;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // The first check runs at once, and later checks run every two seconds.
        do
        {
            token.ThrowIfCancellationRequested();
            if (FindRunning() is { } violation)
            {
                // The callback runs for the first violation only, and then monitoring stops;
                // cancellation ends the loop with an OperationCanceledException.
                await onViolation(violation, token).ConfigureAwait(false);
                return;
            }
        }
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
    }
}
