/*
 * Every response field is nullable, so a field left unset stays null and a caller can tell a
 * missing value from false or from a real time.
 */
using System.Text.Json.Serialization;

namespace AldeNix.Loader.Services;

public sealed class LoaderSecurityResponse
{
    public bool? Success { get; set; }
    public bool? Allowed { get; set; }
    public string? Reason { get; set; }
    public string? ReportToken { get; set; }
    public DateTimeOffset? ServerUtc { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool? Recorded { get; set; }
    public bool? DeviceBlocked { get; set; }
    public bool? IpBlocked { get; set; }
    public bool? AccountDisabled { get; set; }
}
