/*
 * Defines the requests sent to the account server, the response shape it returns, a failure type
 * carrying a server reason code, and the user-facing text for those codes. Products in a response
 * work out their authorization and status label from their active, revoked and expiry fields,
 * while ApiMessages.For turns an ApiFailure's reason into a message.
 */
using System;
using System.Text.Json.Serialization;

namespace AldeNix.Loader.Services;

public sealed record AccountActivateKeyRequest(string ActivationKey, string DeviceHash);
public sealed record AccountSecurityViolationRequest(string DeviceHash, string Reason, string Detection);
/// <summary>
/// Every property is JsonRequired, so deserialization fails when a field is absent; ExpiresAt must
/// still appear but may be null, meaning no expiry.
/// </summary>
public sealed record AccountProduct(
    [property: JsonRequired] string Product,
    [property: JsonRequired] string Key,
    [property: JsonRequired] bool Active,
    [property: JsonRequired] bool Revoked,
    [property: JsonRequired] DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// An expiry exactly equal to the current time already counts as lapsed, so such a product is
    /// not authorized.
    /// </summary>
    public bool Authorized
        => Active && !Revoked && (ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow);

    /// <summary>
    /// Revocation is checked first, so a revoked product reads Revoked even if also expired; with a
    /// null ExpiresAt the &lt;= comparison is false, so an active product without expiry falls
    /// through to Lifetime.
    /// </summary>
    public string Status
        => Revoked ? "Revoked" : !Active || ExpiresAt <= DateTimeOffset.UtcNow ? "Expired" : ExpiresAt is null ? "Lifetime" : "Active";
}

public sealed class AccountResponse
{
    /// <summary>
    /// Nullable, so a missing field stays distinct from an explicit false.
    /// </summary>
    public bool? Success { get; set; }
    public string? Reason { get; set; }
    public string? Token { get; set; }
    public bool PasswordChangeRequired { get; set; }
    public string? ChangeToken { get; set; }
    public string? Username { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public AccountProduct[]? Products { get; set; }
    public bool? AccountDisabled { get; set; }
}

public sealed class ApiFailure(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;

    /// <summary>
    /// True for reasons that reject the account or session itself, as opposed to network, server or
    /// rate-limit failures.
    /// </summary>
    public bool InvalidCredentials
        => Reason is "invalid_credentials" or "account_disabled" or "device_mismatch" or "unauthorized";
}

public static class ApiMessages
{
    /// <summary>
    /// Any reason not listed, including misspelled or new codes, falls to the generic
    /// unexpected-response message.
    /// </summary>
    public static string For(string reason) => reason switch
    {
        "invalid_credentials" => "Invalid username or password.",
        "account_disabled" => "This account has been disabled.",
        "device_mismatch" => "This account is registered to another device.",
        "missing_data" => "Please enter your username and password.",
        "invalid_registration_data" => "Use a username of 3–50 characters and a password of at least 10 characters, and enter an activation key.",
        "username_taken" => "This username is already registered.",
        "product_not_entitled" => "This product is not active on your account.",
        "license_inactive" => "This product subscription is inactive.",
        // Every reason the server may use for an outdated loader maps to the same message.
        "outdated_loader" or "loader_update_required" or "loader_version_required"
            => "The server requires a newer loader version. Please update the loader.",
        "network_download" => "The product download connection failed or timed out. Please retry.",
        "product_unavailable" => "This product is unavailable or updating.",
        "invalid_product" => "This product is unavailable.",
        "invalid_key" => "The activation key is invalid.",
        "key_already_used" => "This activation key has already been used.",
        "unauthorized" => "Your session expired. Please sign in again.",
        "rate_limited" => "Too many attempts. Please wait and try again.",
        "network" => "Unable to connect to the AldeNix authentication server. Please retry.",
        "server" => "The AldeNix server is temporarily unavailable. Please retry.",
        _ => "The authentication server returned an unexpected response. Please retry.",
    };
}
