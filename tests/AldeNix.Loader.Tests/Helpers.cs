using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AldeNix.Loader;

// The flow tests share one device identity and the process list, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// They start shell scripts and sleep, as a Linux machine has them.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace AldeNix.Loader.Tests;

public static class Helpers
{
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory);
    public static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
    /// <summary>A file that another project of this repository built, in the same configuration as the tests.</summary>
    public static string Built(string project, string file) => Path.Combine(Root, project, "bin", Output.Parent!.Name, "net10.0", file);

    public static string TempFolder() => Directory.CreateTempSubdirectory("aldenix-test-").FullName;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    public static async Task Until(Func<bool> condition, Func<string>? explain = null)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), explain?.Invoke());
    }

    public static Process Start(string file, params string[] arguments)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info)!;
    }

    public static void Executable(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}

/// <summary>The server stand-in on a free loopback port, with the loader pointed at it.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string? dataFile = null)
    {
        var port = Helpers.FreePort();
        var url = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("LOADER_API_URL", url);
        _process = Helpers.Start("dotnet", [Helpers.Built("stubs/server", "server.dll"), "--urls", url, "--Logging:LogLevel:Default", "Warning", .. dataFile is null ? Array.Empty<string>() : ["--data", dataFile]]);
        for (var i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (i < 150 && !_process.HasExited) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { _process.Kill(); _process.WaitForExit(); _process.Dispose(); }
}

/// <summary>
/// One run of the loader's console, typed into line by line; a line is read only when the loader asks.
/// </summary>
public sealed class LoaderRun
{
    private readonly Keyboard _keyboard = new();
    private readonly StringWriter _text = new();
    private readonly TextWriter _output;
    public Task<int> Exit { get; }

    public LoaderRun(string data, params string[] lines)
    {
        _output = TextWriter.Synchronized(_text);
        Type(lines);
        Exit = Task.Run(() => new LoaderConsole(_keyboard, _output, data).RunAsync());
    }

    public string Output { get { lock (_output) return _text.ToString(); } }
    public void Type(params string[] lines) { foreach (var line in lines) _keyboard.Lines.Add(line); }
    public Task Shows(string text) => Helpers.Until(() => Output.Contains(text), () => Output);
    /// <summary>Ends the input, as a closed console does, and waits for the exit code.</summary>
    public async Task<int> End() { _keyboard.Lines.CompleteAdding(); return await Exit.WaitAsync(TimeSpan.FromSeconds(60)); }

    private sealed class Keyboard : TextReader
    {
        public readonly BlockingCollection<string> Lines = new();
        public override string? ReadLine() => Lines.TryTake(out var line, Timeout.Infinite) ? line : null;
    }
}
