using System.Text.Json;
using Belnotro.Connector.Dispatch;
using Belnotro.Connector.Msp;
using Belnotro.Protocol;
using Belnotro.Stubs.MsProject;

namespace Belnotro.Tests;

/// <summary>
/// The joins the program makes, on the test thread: the MS Project stand-in with a new empty project
/// ("Project1"), an <see cref="MspSession"/> attached to it, and the default verb dispatcher behind a
/// Read-only switch. Nothing pumps messages on the test thread, so the session's WinForms timers never
/// tick; the stand-in raises its events on this thread, so everything runs in order here.
/// </summary>
internal sealed class StandInFixture : IDisposable
{
    private readonly VerbDispatcher _dispatcher;

    public StandInFixture()
    {
        App = new StandInApp();
        App.NewProject();
        // No captured context: the session would post its event work there, off this thread.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            Session = new MspSession();
            Session.AttachTo(App);
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        _dispatcher = VerbDispatcher.CreateDefault(() => ReadOnly);
    }

    public StandInApp App { get; }

    public MspSession Session { get; }

    /// <summary>The ribbon's Read-only toggle.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Sends one verb as the hub's envelope JSON would carry it and returns the ack as JSON.</summary>
    public JsonElement Send(string verb, string payload = "{}", string? fileId = null)
    {
        var json = JsonSerializer.Serialize(new { type = verb, requestId = "test", fileId, payload = JsonDocument.Parse(payload).RootElement });
        var envelope = VerbJson.Deserialize<ConnectorEnvelope>(JsonDocument.Parse(json).RootElement)!;
        return VerbJson.ToElement(_dispatcher.Handle(Session, envelope, out _));
    }

    public void Dispose() => Session.Dispose();
}
