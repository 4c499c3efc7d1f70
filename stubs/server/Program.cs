// Stands in for the loader's server, which can't be had here. It reads accounts, activation keys,
// products and the loader release from its data file (data.json beside it, or --data PATH), keeps
// its state in memory and works every answer out from them.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var dataFile = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var releaseFile = Path.Combine(Path.GetDirectoryName(dataFile)!, data.Release.File);
var sessions = new Dictionary<string, Account>();
var reports = new Dictionary<string, string>();
var lastSignedIn = new Dictionary<string, Account>();
var blocked = new HashSet<string>();
var app = builder.Build();

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
static IResult Fail(string reason, int status = 400) => Results.Json(new { success = false, reason }, statusCode: status);
static string? Bearer(HttpRequest request) => request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
static object Entry(Product p, License? l) => new { p.Id, p.Revision, p.Name, p.Prefix, p.Status, p.Version, p.UpdateNotes, p.PackageAvailable, LicenseActive = l?.Active ?? false, LicenseRevoked = l?.Revoked ?? false, l?.ExpiresAt };
Account? Session(HttpRequest request) => Bearer(request) is { } token && sessions.TryGetValue(token, out var account) ? account : null;

app.MapPost("/api/loader/check", (CheckRequest body) =>
{
    lock (data)
    {
        if (blocked.Contains(body.DeviceHash)) return Results.Json(new { success = true, allowed = false, reason = "device_blocked" });
        if (!Version.TryParse(body.Version, out var version) || version < Version.Parse(data.Release.MinimumVersion))
            return Results.Json(new { success = true, allowed = false, reason = "loader_update_required" });
        var reportToken = NewToken();
        reports[reportToken] = body.DeviceHash;
        return Results.Json(new { success = true, allowed = true, reportToken, serverUtc = DateTimeOffset.UtcNow, expiresAt = DateTimeOffset.UtcNow.AddHours(1) });
    }
});

app.MapPost("/api/account/login", (LoginRequest body) =>
{
    lock (data)
    {
        if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password) || string.IsNullOrEmpty(body.DeviceHash)) return Fail("missing_data");
        var account = data.Accounts.FirstOrDefault(a => a.Username.Equals(body.Username, StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != body.Password) return Fail("invalid_credentials", 401);
        if (account.Disabled) return Fail("account_disabled", 403);
        account.Device ??= body.DeviceHash;
        if (account.Device != body.DeviceHash) return Fail("device_mismatch", 403);
        lastSignedIn[body.DeviceHash] = account;
        if (account.PasswordChangeRequired) return Results.Json(new { success = true, passwordChangeRequired = true, changeToken = NewToken() });
        var token = NewToken();
        sessions[token] = account;
        return Results.Json(new { success = true, token, username = account.Username, expiresAt = DateTimeOffset.UtcNow.AddHours(12), products = account.Licenses });
    }
});

app.MapPost("/api/account/activate", (HttpRequest request, ActivateRequest body) =>
{
    lock (data)
    {
        if (Session(request) is not { } account) return Fail("unauthorized", 401);
        var key = data.Keys.FirstOrDefault(k => k.Code == body.ActivationKey);
        if (key is null) return Fail("invalid_key");
        if (key.Used) return Fail("key_already_used");
        key.Used = true;
        account.Licenses.RemoveAll(l => l.Product == key.Product);
        account.Licenses.Add(new License(key.Product, key.Code, true, false, key.Days is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null));
        return Results.Json(new { success = true, username = account.Username, products = account.Licenses });
    }
});

app.MapGet("/api/products", (HttpRequest request) =>
{
    lock (data)
    {
        if (Session(request) is not { } account) return Fail("unauthorized", 401);
        return Results.Json(new { success = true, products = data.Products.Select(p => Entry(p, account.Licenses.FirstOrDefault(l => l.Product == p.Prefix))).ToArray() });
    }
});

app.MapPost("/api/products/{prefix}/ticket", (HttpRequest request, string prefix) =>
{
    lock (data)
    {
        if (Session(request) is not { } account) return Fail("unauthorized", 401);
        var product = data.Products.FirstOrDefault(p => p.Prefix == prefix);
        if (product is null) return Fail("invalid_product", 404);
        var license = account.Licenses.FirstOrDefault(l => l.Product == prefix);
        if (license is not { Active: true, Revoked: false } || license.ExpiresAt <= DateTimeOffset.UtcNow) return Fail("product_not_entitled", 403);
        if (product.Status != "Updated") return Fail("product_unavailable", 409);
        return Results.Json(new { success = true, ticket = NewToken(), product = prefix, expiresAt = DateTimeOffset.UtcNow.AddMinutes(2), serverUtc = DateTimeOffset.UtcNow });
    }
});

app.MapPost("/api/security/violation", (HttpRequest request, ViolationRequest body) =>
{
    lock (data)
    {
        if (Bearer(request) is not { } token || !reports.TryGetValue(token, out var device)) return Fail("unauthorized", 401);
        app.Logger.LogWarning("Violation on device {Device}: {Reason} {Detection}", device, body.Reason, body.Detection);
        blocked.Add(device);
        var account = lastSignedIn.GetValueOrDefault(device);
        if (account is not null) account.Disabled = true;
        return Results.Json(new { success = true, recorded = true, deviceBlocked = true, accountDisabled = account is not null });
    }
});

app.MapGet("/api/loader/release", async () =>
{
    await using var file = File.OpenRead(releaseFile);
    return Results.Json(new { data.Release.Version, data.Release.MinimumVersion, size = file.Length, sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)) });
});
app.MapGet("/api/loader/download", () => Results.File(releaseFile, "application/octet-stream"));

app.Run();

record License(string Product, string Key, bool Active, bool Revoked, DateTimeOffset? ExpiresAt);
record Product(int Id, int Revision, string Name, string Prefix, string Status, string Version, string? UpdateNotes, bool PackageAvailable);
record Release(string Version, string MinimumVersion, string File);
record CheckRequest(string DeviceHash, string Version);
record LoginRequest(string? Username, string? Password, string? DeviceHash);
record ActivateRequest(string ActivationKey, string DeviceHash);
record ViolationRequest(string DeviceHash, string Reason, string Detection);
sealed class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Disabled { get; set; }
    public bool PasswordChangeRequired { get; set; }
    public string? Device { get; set; }
    public List<License> Licenses { get; set; } = [];
}
sealed class ActivationKey
{
    public string Code { get; set; } = "";
    public string Product { get; set; } = "";
    public int? Days { get; set; }
    public bool Used { get; set; }
}
sealed class Data
{
    public List<Account> Accounts { get; set; } = [];
    public List<ActivationKey> Keys { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    public Release Release { get; set; } = null!;
}
