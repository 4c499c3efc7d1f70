/*
 * Reads a named resource embedded in this assembly into a byte array, throwing
 * InvalidDataException when no resource has that name.
 */
namespace AldeNix.Loader.Services;

public static class EmbeddedAssets
{
    public static byte[] Read(string name)
    {
        using var stream = typeof(EmbeddedAssets).Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("Embedded resource " + name + " is missing.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
