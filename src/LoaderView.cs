/*
 * Holds an immutable snapshot of loader state: user, products, authorization, status message, and
 * flags for closing, password change, startup and updates.
 */
namespace AldeNix.Loader.Services;

public sealed record LoaderView(
    string? Username,
    AccountProduct[] Products,
    bool Authorized,
    string Message,
    bool CloseRequested = false,
    ServerProduct[]? Catalog = null,
    bool PasswordChangeRequired = false,
    bool StartupReady = false,
    bool LoaderUpdateRequired = false,
    string? LoaderUpdateVersion = null,
    float UpdateProgress = 0f)
{
    /// <summary>
    /// Start state with no user or products, unauthorized, and other fields at their defaults.
    /// </summary>
    public static readonly LoaderView Initial = new(null, [], false, "Preparing device identity...");
}
