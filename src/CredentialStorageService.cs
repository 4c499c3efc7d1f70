/*
 * Keeps one saved username and password in a JSON file, with the password encrypted by Windows
 * DPAPI for the current user and stored as Base64. Save, load and clear all wait on the same
 * one-slot semaphore, so within this instance they never overlap. Saving writes a temporary file
 * and moves it over the target. Loading deletes any file it cannot parse, decode or decrypt, so
 * the next load returns null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AldeNix.Loader.Services;

public sealed class CredentialStorageService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _path;
    /// <summary>
    /// With an initial and maximum count of 1, the gate works as an async mutex.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);

    public CredentialStorageService(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AldeNix",
            "credentials.json");
    }

    public async Task SaveCredentialsAsync(string username, string password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Credentials required.");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var clear = Encoding.UTF8.GetBytes(password);
        // A fresh GUID name keeps two writers from sharing a temp file. Moving it with overwrite
        // means a reader never sees a half-written file.
        var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            var protectedPassword = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var record = new Stored(
                username,
                Convert.ToBase64String(protectedPassword),
                true);
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(record, JsonOptions), cancellationToken).ConfigureAwait(false);
            // This check comes after the write but before the move, so a cancelled save leaves the
            // old credentials untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temp,_path,true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            // Release sits in an inner finally, so the gate is freed even if deleting a leftover
            // temp file throws.
            try { if(File.Exists(temp))File.Delete(temp); } finally { _gate.Release(); }
        }
    }

    public async Task<Credentials?> LoadCredentialsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        if (!File.Exists(_path))
            return null;
        // 32 * 1024 is 32,768 bytes. A larger file is treated as invalid and deleted by the catch
        // below.
        if(new FileInfo(_path).Length>32*1024)throw new InvalidDataException("Saved credentials are invalid.");

        var stored=JsonSerializer.Deserialize<Stored>(await File.ReadAllTextAsync(_path,cancellationToken).ConfigureAwait(false),JsonOptions)
            ?? throw new InvalidDataException("Saved credentials are invalid.");
        // A record with RememberPassword false is rejected here, and the catch then deletes the
        // file.
        if(!stored.RememberPassword||string.IsNullOrWhiteSpace(stored.Username)||string.IsNullOrEmpty(stored.ProtectedPassword))
            throw new InvalidDataException("Saved credentials are invalid.");
        var passwordBytes=ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedPassword),null,DataProtectionScope.CurrentUser);
        try
        {
            return new Credentials(stored.Username,Encoding.UTF8.GetString(passwordBytes));
        }
        finally
        {
            // This wipes the decrypted bytes, but the returned string still holds the password.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
        }
        catch(Exception ex) when(ex is JsonException or CryptographicException or FormatException or InvalidDataException)
        {
            if(File.Exists(_path))File.Delete(_path);
            throw new InvalidDataException("Saved credentials cannot be used. Please sign in again.");
        }
        finally{_gate.Release();}
    }

    public async Task ClearCredentialsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try{
        if (File.Exists(_path))
            File.Delete(_path);}finally{_gate.Release();}
    }

    private sealed record Stored(string Username, string ProtectedPassword, bool RememberPassword);
    public sealed record Credentials(string Username, string Password);
}
