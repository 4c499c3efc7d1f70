/*
 * Starts the loader either as the update helper, which applies a plan and exits, or as the
 * interactive console. The console runs in a fixed order: self-update, device check, a background
 * process monitor, sign-in, then a command loop. All state lives in an immutable LoaderView that
 * Show replaces as a whole, printing only the parts that changed. One cancellation source ends the
 * run. It is cancelled by the exit command, by the end of input, or by a violation from the
 * monitor, which also sets the exit code.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using AldeNix.Loader.Services;

namespace AldeNix.Loader;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The helper copy that LoaderSelfUpdater.StartHelperAsync starts swaps the files and exits.
        if (args is ["--apply-loader-update", var plan])
        {
            // Any failure while applying the plan goes to standard error as exit code 1.
            try { await LoaderSelfUpdater.ApplyPlanAsync(plan); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        // After acknowledging the marker, the loader goes on to run the console as usual.
        if (args is ["--loader-update-ready", var marker]) LoaderSelfUpdater.AcknowledgeStartup(marker);
        return await new LoaderConsole(Console.In, Console.Out).RunAsync();
    }
}

/// <summary>
/// The loader's whole run, driven by typed lines. The data folder holds the saved sign-in, the
/// products' executables and the update cache, so a test can give its own.
/// </summary>
public sealed class LoaderConsole
{
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly AldeNixApiClient _api = new();
    private readonly LoaderConfiguration _configuration = LoaderConfiguration.Load();
    private readonly ProductLauncher _launcher;
    private readonly CredentialStorageService _credentials;
    private readonly BlockCleanupService _cleanup;
    private readonly LoaderSelfUpdater _updater;
    private readonly string _executables;
    /// <summary>
    /// Hashes the machine name and user name with SHA-256 as 64 uppercase hex characters. It is the
    /// same on every run by the same user on the same machine, so the server's device binding and
    /// blocks apply across runs.
    /// </summary>
    private readonly string _device = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName)));
    // Cancelled when the run ends: by exit, the end of input or a violation, which sets the exit code.
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Replaced only through Show, never changed in place.
    /// </summary>
    private LoaderView _view = LoaderView.Initial;
    /// <summary>
    /// Set by SignInAsync and used as the bearer for activation, product list and ticket requests.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// Stays 0 unless ViolationAsync sets it to 1. It is returned when the run ends by
    /// cancellation.
    /// </summary>
    private int _exitCode;

    public LoaderConsole(TextReader input, TextWriter output, string? dataFolder = null)
    {
        // Output is synchronized because the monitor's violation callback writes from another task
        // while the command loop writes too.
        _input = input; _output = TextWriter.Synchronized(output);
        // Without a test folder, the data lives under the user's local application data in
        // "AldeNix".
        var data = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeNix");
        _launcher = new ProductLauncher(_configuration);
        _credentials = new CredentialStorageService(Path.Combine(data, "credentials.json"));
        _cleanup = new BlockCleanupService(data);
        _updater = new LoaderSelfUpdater(Path.Combine(data, "loader-updates"));
        _executables = Path.Combine(data, "executables");
    }

    public async Task<int> RunAsync()
    {
        var token = _stop.Token;
        _output.WriteLine(_view.Message);
        try
        {
            // A non-null code means the update path wants the loader closed, with 0 for a started
            // update or 1 for a failed required one.
            if (await UpdateAsync(token) is { } code) return code;
            var check = await _api.CheckLoaderAsync(_device, LoaderSelfUpdater.CurrentVersion.ToString(), token);
            // Only an explicit true lets the run go on. A false or missing value ends it with code
            // 1 and the server's reason as message.
            if (check.Allowed != true) { Show(_view with { Message = ApiMessages.For(check.Reason ?? "") }); return 1; }
            Show(_view with { StartupReady = true, Message = "Device check passed." });
            // The monitor is not awaited. It shares the run's token, so it stops when the run
            // ends, and it reports through the check's report token.
            _ = new ProcessMonitorService(_configuration.ProhibitedProcesses).MonitorAsync((name, t) => ViolationAsync(name, check.ReportToken ?? "", t), token);
            await SignInAsync(token);
            while (true)
            {
                // The line is split into at most two parts, so "activate AB CD" passes "AB CD" as
                // the key. An empty line or a bare "launch" falls to the help text.
                var command = (await AskAsync("> ", token)).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                try
                {
                    switch (command)
                    {
                        case ["launch", var prefix]: await LaunchAsync(prefix, token); break;
                        case ["activate", var key]:
                            // The products come from the activation reply. The catalog is not
                            // fetched again here.
                            var account = await _api.ActivateKeyAsync(_token, new AccountActivateKeyRequest(key, _device), token);
                            Show(_view with { Products = account.Products ?? [], Message = "The activation key was applied." });
                            break;
                        // After the refresh, each running product that Allowed now rejects is
                        // stopped.
                        case ["products"]: await RefreshAsync(token); _launcher.StopUnauthorized(Allowed); break;
                        case ["signout"]:
                            // A predicate that is always false stops every running product before
                            // the saved sign-in is cleared and a new one is asked for.
                            _launcher.StopUnauthorized(_ => false);
                            await _credentials.ClearCredentialsAsync(token);
                            Show(_view with { Username = null, Products = [], Authorized = false, Catalog = null, Message = "Signed out." });
                            await SignInAsync(token);
                            break;
                        // Returns straight away. The finally block still cancels the run and
                        // releases running products.
                        case ["exit"]: return 0;
                        default: _output.WriteLine("Commands: launch PREFIX, activate KEY, products, signout, exit"); break;
                    }
                }
                catch (Exception ex) when (ex is ApiFailure or InvalidOperationException or Win32Exception) { Show(_view with { Message = Describe(ex) }); }
            }
        }
        catch (ApiFailure ex) { Show(_view with { Message = Describe(ex) }); return 1; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return _exitCode; }
        finally
        {
            // Stops the process monitor and any wait on input still pending.
            _stop.Cancel();
            // Products still running go on after the loader exits.
            foreach (var product in _configuration.ProductExecutables.Keys) if (_launcher.IsRunning(product)) _launcher.ReleaseOwnership(product);
        }
    }

    /// <summary>
    /// Returns the exit code when the loader must close: 0 once the helper is ready to swap, 1 when
    /// a required update failed; null to go on.
    /// </summary>
    private async Task<int?> UpdateAsync(CancellationToken token)
    {
        // Declared outside the try, so the catch knows whether a failure must close the loader.
        var required = false;
        try
        {
            var release = await _api.GetLoaderReleaseAsync(token);
            // A release that can't be parsed, or that is no newer than this build, skips updating.
            // A release of 1.2.0 on a 1.2.0 build returns null.
            if (!LoaderSelfUpdater.TryVersion(release.Version, out var version) || version <= LoaderSelfUpdater.CurrentVersion) return null;
            // The result is ignored. Only the comparison on the next line uses minimum.
            LoaderSelfUpdater.TryVersion(release.MinimumVersion, out var minimum);
            // For example, running 1.0.0 against a minimum of 1.1.0 makes the update required, so
            // a failure from here on closes the loader.
            required = LoaderSelfUpdater.CurrentVersion < minimum;
            Show(_view with { LoaderUpdateVersion = release.Version, LoaderUpdateRequired = required, Message = $"Updating the loader to {release.Version}..." });
            // Progress is rounded to two decimals, so Show prints a new line only when the
            // percentage moves. For example, 0.4096 becomes 0.41.
            var staged = await _updater.PrepareAsync(release, (path, t) => _api.DownloadLoaderAsync(path, p => Show(_view with { UpdateProgress = MathF.Round(p, 2) }), t), token);
            await _updater.StartHelperAsync(staged, release, token);
            // The empty commit file is written beside the staged file only once StartHelperAsync
            // has returned.
            await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(staged)!, "commit"), "", token);
            Show(_view with { CloseRequested = true, Message = "Restarting to finish the loader update..." });
            return 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Show(_view with { Message = Describe(ex) });
            return required ? 1 : null;
        }
    }

    private async Task SignInAsync(CancellationToken token)
    {
        CredentialStorageService.Credentials? saved = null;
        // Unreadable saved credentials are reported, and the user is prompted instead.
        try { saved = await _credentials.LoadCredentialsAsync(token); }
        catch (InvalidDataException ex) { Show(_view with { Message = ex.Message }); }
        while (true)
        {
            // Saved credentials are tried once with remember false, so they are not saved again.
            // When prompting, any answer starting with y or Y remembers the sign-in.
            var (username, password, remember) = saved is not null ? (saved.Username, saved.Password, false)
                : (await AskAsync("Username: ", token), await AskAsync("Password: ", token), (await AskAsync("Remember this sign-in? (y/n): ", token)).StartsWith("y", StringComparison.OrdinalIgnoreCase));
            // Cleared so that, if the saved sign-in fails, the next pass prompts.
            saved = null;
            Show(_view with { Message = "Signing in..." });
            try
            {
                var account = await _api.SignInAsync(username, password, _device, token);
                // No token is kept. The loop asks for credentials again.
                if (account.PasswordChangeRequired)
                {
                    Show(_view with { PasswordChangeRequired = true, Message = "The password of this account must be changed before it can sign in." });
                    continue;
                }
                // Credentials are saved only after the server accepted them.
                if (remember) await _credentials.SaveCredentialsAsync(username, password, token);
                _token = account.Token ?? "";
                Show(_view with { Username = account.Username, Products = account.Products ?? [], Authorized = true, PasswordChangeRequired = false, Message = $"Signed in as {account.Username}." });
                await RefreshAsync(token);
                return;
            }
            catch (ApiFailure ex)
            {
                // Wrong credentials remove the saved sign-in, so the next start prompts.
                if (ex.InvalidCredentials) await _credentials.ClearCredentialsAsync(token);
                Show(_view with { Message = Describe(ex) });
            }
        }
    }

    private async Task RefreshAsync(CancellationToken token)
        => Show(_view with { Catalog = (await _api.GetProductsAsync(_token, token)).Products });

    private async Task LaunchAsync(string prefix, CancellationToken token)
    {
        // The search is case-insensitive over the last catalog fetched. With no catalog yet,
        // nothing is found.
        var product = _view.Catalog?.FirstOrDefault(p => p.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase));
        // The reasons are checked in order. An unknown prefix gives invalid_product. A product
        // that is not authorized gives product_not_entitled. An authorized product that isn't
        // launch-allowed or configured gives product_unavailable.
        if (product is null || !product.LaunchAllowed || !_launcher.Configured(product.Prefix))
            throw new ApiFailure(product is null ? "invalid_product" : !product.Authorized ? "product_not_entitled" : "product_unavailable");
        // The catalog's spelling of the prefix is used, not the typed one, so "DEMO" asks for
        // "demo".
        var ticket = await _api.GetLaunchTicketAsync(_token, product.Prefix, _device, token);
        // The launcher gets a check it can call later to stop the product once Allowed turns
        // false.
        _launcher.Launch(product.Prefix, Path.Combine(_executables, _configuration.ProductExecutables[product.Prefix]), ticket.Ticket ?? "", () => Allowed(product.Prefix));
        Show(_view with { Message = $"{product.Name} is running." });
    }

    /// <summary>
    /// Read at the moment it is asked, so a product stops being allowed when either list changes.
    /// </summary>
    private bool Allowed(string prefix)
        => _view.Products.Any(p => p.Authorized && p.Product.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            && _view.Catalog?.Any(p => p.LaunchAllowed && p.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Each step runs even when an earlier one failed. A failed report or a failed stop only adds
    /// to the message.
    /// </summary>
    private async Task ViolationAsync(string name, string reportToken, CancellationToken token)
    {
        var message = $"A prohibited program is running: {name}.";
        LoaderSecurityResponse? reply = null;
        try { reply = await _api.ReportViolationAsync(reportToken, new AccountSecurityViolationRequest(_device, "prohibited_process", name), token); }
        catch (ApiFailure ex) { message += " " + Describe(ex); }
        try { _launcher.StopUnauthorized(_ => false); }
        catch (InvalidOperationException ex) { message += " " + ex.Message; }
        // Cleanup and clearing of credentials happen only when the server confirms a block or a
        // disabled account. A failed report, with a null reply, skips both.
        if (reply is { DeviceBlocked: true } or { AccountDisabled: true })
        {
            _cleanup.Cleanup();
            await _credentials.ClearCredentialsAsync(token);
            message += reply.AccountDisabled == true ? " This device is blocked and the account disabled." : " This device is blocked.";
        }
        Show(_view with { Authorized = false, CloseRequested = true, Message = message });
        // The exit code is set before the cancel, so RunAsync's cancellation handler returns 1.
        _exitCode = 1;
        _stop.Cancel();
    }

    private async Task<string> AskAsync(string prompt, CancellationToken token)
    {
        _output.Write(prompt);
        // The read runs on the thread pool so the wait can be cancelled. Cancelling abandons the
        // wait, but the read itself keeps running.
        var line = await Task.Run(_input.ReadLine).WaitAsync(token);
        if (line is not null) return line.Trim();
        // A null line means the input has ended. Cancelling the run and throwing makes RunAsync
        // return _exitCode.
        _stop.Cancel();
        throw new OperationCanceledException(token);
    }

    private void Show(LoaderView next)
    {
        var previous = _view;
        _view = next;
        // Messages compare as strings, so the same message twice in a row prints once.
        if (next.Message != previous.Message) _output.WriteLine(next.Message);
        if (next.UpdateProgress != previous.UpdateProgress) _output.WriteLine($"Downloading loader {next.LoaderUpdateVersion}: {next.UpdateProgress:P0}");
        // Products compare by reference as arrays, so a new array with the same entries is printed
        // again.
        if (next.Products != previous.Products && next.Products.Length > 0) _output.WriteLine("Your products:" + string.Concat(next.Products.Select(p => $"\n  {p.Product}: {p.Status}")));
        if (next.Catalog != previous.Catalog && next.Catalog is not null)
            _output.WriteLine("Catalog:" + string.Concat(next.Catalog.Select(p => $"\n  {p.Name} ({p.Prefix}) {p.DisplayVersion}: {p.Status}" + (p.HasUpdateNotes ? " - " + p.UpdateNotes : ""))));
    }

    /// <summary>
    /// API failures are put into words by ApiMessages. Other exceptions show their own message.
    /// </summary>
    private static string Describe(Exception ex) => ex is ApiFailure failure ? ApiMessages.For(failure.Reason) : ex.Message;
}
