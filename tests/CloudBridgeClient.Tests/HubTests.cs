/*
 * Runs HubClient against the server process that ServerStandIn builds and starts. Each test saves
 * settings through SettingsStore, then restarts a HubClient or launches the client program, and
 * waits for the server's console line or for the PDF the print queue leaves. IClassFixture gives
 * every test in the class one shared server. Its printer dictionary keeps the last connection that
 * registered each name, so a posted action for "Receipt" goes to the client that most recently
 * registered it.
 */
using System.Net;
using CloudBridge.Enums;
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Tests;

/// <summary>The hub connection, the start job and the print actions end to end, against the server stand-in.</summary>
public class HubTests : IClassFixture<ServerStandIn>
{
    private readonly ServerStandIn _server;

    /// <summary>
    /// UseTestFolder comes first so that Printed's static constructor has set XDG_CONFIG_HOME
    /// before SettingsStore or FileLogger is touched.
    /// </summary>
    public HubTests(ServerStandIn server)
    {
        Printed.UseTestFolder();
        _server = server;
    }

    /// <summary>Settings as the Settings window saves them, read back through the store.</summary>
    private ClientSettings SavedSettings(string identifier, string apiKey = ServerStandIn.ApiKey)
    {
        // The company ID and URL match the server this fixture started. Receipt and Label are
        // listed in this order because the server logs the names in list order, and the tests wait
        // for exactly "Receipt, Label".
        var settings = new ClientSettings
        {
            CompanyId = ServerStandIn.CompanyId,
            HubUrl = _server.Url,
            Identifier = identifier,
            SelectedPrinters = new List<string> { "Receipt", "Label" }
        };
        // The key is stored in its protected form, and Load then returns the settings as read back
        // from disk.
        SettingsStore.SetApiKey(settings, apiKey);
        SettingsStore.Save(settings);
        return SettingsStore.Load();
    }

    /// <summary>Restarts the hub and returns the first state it settles in after Connecting.</summary>
    private static async Task<(ConnectionState State, string Detail)> RestartAsync(HubClient hub, ClientSettings settings)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises StateChanged.
        var settled = new TaskCompletionSource<(ConnectionState, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is never removed, so later events from retries also reach it. TrySetResult
        // ignores them once the first result is set.
        hub.StateChanged += (state, detail) =>
        {
            if (state != ConnectionState.Connecting) settled.TrySetResult((state, detail));
        };
        // Not awaited: after a failure RestartAsync waits out the retry delay.
        _ = hub.RestartAsync(settings);
        // The 30-second cap turns a client stuck in Connecting into a failed assert instead of a
        // hung run.
        var first = await Task.WhenAny(settled.Task, Task.Delay(TimeSpan.FromSeconds(30)));
        Assert.True(first == settled.Task, "The hub client never left Connecting");
        return await settled.Task;
    }

    [Fact]
    public async Task RestartAsync_connects_and_registers_the_selected_printers()
    {
        await using var hub = new HubClient();

        var (state, _) = await RestartAsync(hub, SavedSettings("hub-test"));

        Assert.Equal(ConnectionState.Connected, state);
        _server.WaitForLine("Client hub-test registered printers: Receipt, Label");
    }

    [Fact]
    public async Task RestartAsync_with_a_wrong_api_key_reports_the_refusal_and_closes_for_the_retry()
    {
        await using var hub = new HubClient();
        var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.StateChanged += (state, detail) =>
        {
            if (state == ConnectionState.Disconnected && detail == "Closed") closed.TrySetResult(true);
        };

        // A fresh GUID is well formed but differs from the server's ApiKey. RegisterPrinters
        // therefore throws a HubException, and the client sees this as a refusal.
        var (state, detail) = await RestartAsync(hub, SavedSettings("refused-test", Guid.NewGuid().ToString()));

        Assert.Equal(ConnectionState.Disconnected, state);
        Assert.StartsWith("Server refused the connection", detail);
        // A refused connection left open would never be retried.
        Assert.True(await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(10))) == closed.Task,
            "The refused connection was left open");
    }

    [Fact]
    public async Task Posted_action_is_received_and_printed()
    {
        await using var hub = new HubClient();
        Assert.Equal(ConnectionState.Connected, (await RestartAsync(hub, SavedSettings("print-test"))).State);

        // Capture snapshots the PDF folder before the post and returns the pages of the one new
        // PDF. A 404 status means no client held "Receipt".
        var pages = Printed.Capture(() => Assert.Equal(HttpStatusCode.OK, _server.Post(new CloudActionMessage
        {
            CloudAction = CloudActionType.PrintBytes,
            PrinterName = "Receipt",
            Data = Printed.Base64("Posted through the hub")
        })));

        Assert.Contains("Posted through the hub", Assert.Single(pages).Text);
        Assert.Contains("Printed PrintBytes to 'Receipt'", File.ReadAllText(FileLogger.LogPath));
    }

    [Fact]
    public void Started_client_connects_and_prints_a_posted_action()
    {
        // This call is made only for its side effect. The client process inherits this process's
        // environment, XDG_CONFIG_HOME included, so it reads the settings file just saved.
        SavedSettings("start-test");
        // The client's output goes into the same list as the server's. The line awaited below is
        // printed by the server when the client calls RegisterPrinters.
        using var client = _server.Start("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "CloudBridgeClient.exe")}\"");
        try
        {
            _server.WaitForLine("Client start-test registered printers: Receipt, Label");

            var pages = Printed.Capture(() => Assert.Equal(HttpStatusCode.OK, _server.Post(new CloudActionMessage
            {
                CloudAction = CloudActionType.PrintPdf,
                PrinterName = "Receipt",
                Data = Convert.ToBase64String(Printed.Pdf("Started client prints"))
            })));

            Assert.Contains("Started client prints", Assert.Single(pages).Text);
        }
        finally
        {
            // The client is killed in finally so that a failed assert does not leave it running
            // and holding "Receipt" for later tests.
            client.Kill();
        }
    }
}
