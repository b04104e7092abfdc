/*
 * Builds the server project with dotnet, finds a free loopback port, and runs the server with the
 * company ID and API key the tests save. The constructor returns only after the server prints its
 * startup line. Every process started through Start, the client included, writes its stdout and
 * stderr into one shared list, and WaitForLine polls that list. Dispose kills the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CloudBridgeClient.Models;

namespace CloudBridgeClient.Tests;

/// <summary>
/// Builds and runs the CloudBridge server stand-in on a free loopback port for the tests that
/// need a server, and stops it afterwards.
/// </summary>
public sealed class ServerStandIn : IDisposable
{
    /// <summary>
    /// Both values are passed to the server on its command line. A test's saved settings must carry
    /// the same pair, or RegisterPrinters refuses the client.
    /// </summary>
    public const int CompanyId = 42;
    public const string ApiKey = "3f2a9c1b-1111-4222-8333-444455556666";

    private readonly Process _server;
    /// <summary>
    /// The list is filled from the output event handlers on other threads, so every read and write
    /// takes a lock on it. It is never cleared.
    /// </summary>
    private readonly List<string> _output = new();

    public string Url { get; }

    public ServerStandIn()
    {
        string project = Path.Combine(RepositoryFolder(), "stubs", "CloudBridgeServer");
        // The build must finish before the DLL path below exists. Run throws with the collected
        // output when dotnet exits non-zero.
        Run("dotnet", $"build \"{project}\" -nologo -v q");

        // Port 0 makes the OS pick a free port. The listener is stopped right away so the server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        _server = Start("dotnet", $"\"{Path.Combine(project, "bin", "Debug", "net10.0", "CloudBridgeServer.dll")}\" " +
            $"--urls {Url} --CompanyId {CompanyId} --ApiKey {ApiKey}");
        // ASP.NET Core logs "Application started" once it is listening.
        WaitForLine("Application started");
    }

    /// <summary>Starts a program with its output collected, so tests can wait for its lines.</summary>
    public Process Start(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = RepositoryFolder()
        };
        var process = Process.Start(startInfo)!;
        // A null Data marks the end of the stream and is not stored.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Waits up to 60 s for a line of output that holds <paramref name="text"/>.</summary>
    public void WaitForLine(string text)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            lock (_output)
            {
                // Lines from any process and from earlier tests count. A test that waits for a
                // registration line therefore uses an identifier of its own.
                if (_output.Any(line => line.Contains(text))) return;
            }
            Thread.Sleep(100);
        }
        lock (_output)
            throw new TimeoutException($"No line with '{text}' in:\n{string.Join("\n", _output)}");
    }

    /// <summary>Posts an action to the stand-in's /actions, as the cloud does to reach a client.</summary>
    public HttpStatusCode Post(CloudActionMessage message)
    {
        using var http = new HttpClient();
        var content = new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json");
        // The call blocks on the result. The server returns 404 when no client has registered the
        // named printer.
        return http.PostAsync(Url + "/actions", content).GetAwaiter().GetResult().StatusCode;
    }

    private void Run(string fileName, string arguments)
    {
        using var process = Start(fileName, arguments);
        process.WaitForExit();
        if (process.ExitCode != 0)
            lock (_output)
                throw new InvalidOperationException($"{fileName} {arguments} failed:\n{string.Join("\n", _output)}");
    }

    private static string RepositoryFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // The loop walks up from the test binaries to the first folder that holds "stubs". At the
        // file system root, Parent is null and the next pass throws.
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            folder = folder.Parent!;
        return folder.FullName;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
    }
}
