// Stands in for the belnotro server: what it keeps in memory about the linked connector.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Belnotro.Stubs.Hub;

public sealed class HubState
{
    private readonly object _gate = new();
    private readonly List<JsonElement> _acks = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();

    // The connection id of the connector that linked last, or null when none is linked.
    public string? ConnectorId;

    // Browser sessions the hub reports in Presence.
    public int BrowserCount;

    public JsonElement? FileInfo { get; private set; }
    public JsonElement? Progress { get; private set; }
    public JsonElement? StateChanged { get; private set; }

    // Side channel for large payloads, both directions, by id.
    public ConcurrentDictionary<string, byte[]> Payloads { get; } = new();

    // Keeps the latest file:info, progress and state:changed relays; an ack completes its
    // pending request.
    public void Record(JsonElement relay)
    {
        var type = relay.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
        var requestId = relay.TryGetProperty("requestId", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : "";
        lock (_gate)
        {
            switch (type)
            {
                case "file:info": FileInfo = relay; break;
                case "progress": Progress = relay; break;
                case "state:changed": StateChanged = relay; break;
                default:
                    if (type.EndsWith(":ack", StringComparison.Ordinal))
                    {
                        _acks.Add(relay);
                    }
                    break;
            }
        }

        if (type.EndsWith(":ack", StringComparison.Ordinal) && _pending.TryRemove(requestId, out var waiter))
        {
            waiter.TrySetResult(relay);
        }
    }

    public object Snapshot()
    {
        lock (_gate)
        {
            return new { fileInfo = FileInfo, progress = Progress, stateChanged = StateChanged, acks = _acks.ToList() };
        }
    }

    public Task<JsonElement> Expect(string requestId)
    {
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = waiter;
        return waiter.Task;
    }

    public void Forget(string requestId) => _pending.TryRemove(requestId, out _);
}
