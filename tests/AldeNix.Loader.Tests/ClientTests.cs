/*
 * Tests how the client turns a missing server and server replies into ApiFailure reasons. Each
 * test points LOADER_API_URL at a fresh loopback port before creating a client, and Answer serves
 * exactly one request there and then stops listening.
 */
using System.Net;
using System.Text;
using AldeNix.Loader.Services;

namespace AldeNix.Loader.Tests;

public class ClientTests
{
    /// <summary>Answers one request with the given status and body.</summary>
    private static void Answer(int status, string body)
    {
        // FreePort releases the port before the listener binds it here.
        var url = $"http://127.0.0.1:{Helpers.FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Set before any client is created, since a client reads the variable when it is
        // constructed.
        Environment.SetEnvironmentVariable("LOADER_API_URL", url);
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            listener.Stop();
        });
    }

    [Fact]
    public async Task No_server_listening_is_a_network_failure()
    {
        // Nothing listens on the freed port, so the connection fails and comes out as "network".
        Environment.SetEnvironmentVariable("LOADER_API_URL", $"http://127.0.0.1:{Helpers.FreePort()}/");
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => new AldeNixApiClient().GetLoaderReleaseAsync(default));
        Assert.Equal("network", failure.Reason);
    }

    [Fact]
    public async Task Server_replies_become_failures_with_the_server_reason_or_the_generic_message()
    {
        // success:true with a null reason passes the envelope checks, yet the call still fails
        // with the generic unexpected-response message.
        Answer(200, """{"success":true,"reason":null}""");
        var missing = await Assert.ThrowsAsync<ApiFailure>(() => new AldeNixApiClient().GetProductsAsync("token", default));
        Assert.Equal("The authentication server returned an unexpected response. Please retry.", ApiMessages.For(missing.Reason));

        // The reason in the body wins over the 403 status.
        Answer(403, """{"success":false,"reason":"license_inactive"}""");
        var refused = await Assert.ThrowsAsync<ApiFailure>(() => new AldeNixApiClient().GetLaunchTicketAsync("token", "demo", "device", default));
        Assert.Equal("This product subscription is inactive.", ApiMessages.For(refused.Reason));

        // An empty body leaves no envelope, so the 429 status alone gives "rate_limited".
        Answer(429, "");
        Assert.Equal("rate_limited", (await Assert.ThrowsAsync<ApiFailure>(() => new AldeNixApiClient().CheckLoaderAsync("device", "1.0.0", default))).Reason);
    }
}
