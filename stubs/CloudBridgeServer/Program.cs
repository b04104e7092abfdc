// Stand-in for the CloudBridge server, which cannot be had here. It serves the hub the client
// connects to, accepts the company ID and API key it was started with (--CompanyId, --ApiKey), and
// hands actions posted to /actions on to the client that registered the printer they name.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using CloudBridge.Models;
using CloudBridgeClient.Models;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
// Printer name to the connection that registered it.
builder.Services.AddSingleton(new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase));
// Lets a posted action name its CloudAction as text as well as by number.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var app = builder.Build();
app.MapHub<CloudBridgeHub>("/hubs/cloudbridge");
app.MapPost("/actions", async (CloudActionMessage message, ConcurrentDictionary<string, string> printers, IHubContext<CloudBridgeHub> hub) =>
{
    if (message.PrinterName is null || !printers.TryGetValue(message.PrinterName, out var connectionId))
        return Results.NotFound($"No client holds printer '{message.PrinterName}'");
    await hub.Clients.Client(connectionId).SendAsync("ReceiveCloudAction", message);
    return Results.Ok();
});
app.Run();

/// <summary>The hub a client connects to with companyId, access_token and identifier on its URL.</summary>
public class CloudBridgeHub(IConfiguration configuration, ConcurrentDictionary<string, string> printers) : Hub
{
    public void RegisterPrinters(List<Printer> list)
    {
        var query = Context.GetHttpContext()!.Request.Query;
        if (query["companyId"] != configuration["CompanyId"] || query["access_token"] != configuration["ApiKey"])
            throw new HubException("Unknown company or API key");

        foreach (var printer in list.Where(p => p.Name is not null))
            printers[printer.Name!] = Context.ConnectionId;
        Console.WriteLine($"Client {query["identifier"]} registered printers: {string.Join(", ", list.Select(p => p.Name))}");
    }
}
