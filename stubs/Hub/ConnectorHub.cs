// Stands in for the belnotro server: the SignalR hub at /hubs/connector the connector links to.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Belnotro.Stubs.Hub;

public sealed class ConnectorHub(HubState state, ILogger<ConnectorHub> log) : Microsoft.AspNetCore.SignalR.Hub
{
    public override async Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()?.Request.Query;
        if (query is not null && query["role"] == "connector")
        {
            state.ConnectorId = Context.ConnectionId;
            log.LogInformation("Connector linked: machine {Machine}, version {Version}, host {Host}, zone {Zone}",
                (string?)query["machine"], (string?)query["version"], (string?)query["host"], (string?)query["zone"]);
            if (state.BrowserCount > 0)
            {
                await Clients.Caller.SendAsync("Presence", new { browserCount = state.BrowserCount });
            }
        }

        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Interlocked.CompareExchange(ref state.ConnectorId, null, Context.ConnectionId) == Context.ConnectionId)
        {
            log.LogInformation("Connector unlinked ({Reason})", exception?.Message ?? "clean");
        }

        return base.OnDisconnectedAsync(exception);
    }

    // The connector's only call: {v, type, requestId, fileId, payload, payloadRef}.
    public void Relay(JsonElement relay)
    {
        log.LogInformation("Relay: {Relay}", relay.GetRawText().Length > 2000 ? relay.GetRawText()[..2000] + "…" : relay.GetRawText());
        state.Record(relay);
    }
}
