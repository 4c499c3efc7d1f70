/*
 * Builds the loader settings from an embedded JSON asset. The bytes are size-capped, deserialized
 * with case-insensitive property names and checked entry by entry, and both dictionaries are
 * rebuilt so that lookups ignore case. Every failed check throws InvalidDataException.
 */
using System.Text.Json;

namespace AldeNix.Loader.Services;

public sealed class LoaderConfiguration
{
    public string[] ProhibitedProcesses { get; set; } = Array.Empty<string>();

    public Dictionary<string, string> ProductExecutables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ProductEntryPoints { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static LoaderConfiguration Load()
    {
        byte[] config=EmbeddedAssets.Read("loader.config.json");
        // 64 * 1024 is 65,536 bytes, the largest asset accepted.
        if(config.Length>64*1024)throw new InvalidDataException("Loader configuration is invalid.");
        var parsed = JsonSerializer.Deserialize<LoaderConfiguration>(config,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Loader configuration is invalid.");
        // An explicit JSON null replaces the initializer defaults, which is why these null checks
        // are needed. Each process name is capped at 260 characters.
        if(parsed.ProhibitedProcesses==null||parsed.ProductExecutables==null||parsed.ProductEntryPoints==null
            ||parsed.ProhibitedProcesses.Any(n=>string.IsNullOrWhiteSpace(n)||n.Length>260)
            ||parsed.ProductExecutables.Any(p=>string.IsNullOrWhiteSpace(p.Key)||string.IsNullOrWhiteSpace(p.Value)))throw new InvalidDataException("Loader configuration is invalid.");
        // The deserializer fills these properties with dictionaries that use the default
        // case-sensitive comparer, so they are copied here. Keys that differ only in case make the
        // copy throw ArgumentException.
        parsed.ProductExecutables=new(parsed.ProductExecutables,StringComparer.OrdinalIgnoreCase);
        // Keys must pass AldeNixApiClient.ValidPrefix, and targets must end in ".exe".
        if(parsed.ProductEntryPoints.Any(p=>!AldeNixApiClient.ValidPrefix(p.Key)||string.IsNullOrWhiteSpace(p.Value)||!p.Value.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Invalid product entry point.");
        parsed.ProductEntryPoints=new(parsed.ProductEntryPoints,StringComparer.OrdinalIgnoreCase);
        return parsed;
    }
}
