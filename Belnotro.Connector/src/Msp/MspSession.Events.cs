using Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp;

public sealed partial class MspSession
{
    /// <summary>
    /// Subscribes the selection-change and window-activate sinks that
    /// <see cref="UnsubscribeSelectionEvents"/> releases. False (nothing left subscribed) when the
    /// instance refuses them; the caller then polls the selection.
    /// </summary>
    private bool TrySubscribeSelectionEvents()
    {
        if (_app is null) return false;
        try
        {
            // The exact delegate instances are kept, since removal needs the same ones.
            var source = (_EProjectApp2_Event)_app;
            _selectionSink = DataChangeTracker.Hook<_EProjectApp2_WindowSelectionChangeEventHandler>(
                source, "WindowSelectionChange", OnWindowSelectionChange);
            _activateSink = DataChangeTracker.Hook<_EProjectApp2_WindowActivateEventHandler>(
                source, "WindowActivate", OnWindowActivate);

            Log?.Invoke("selection: change events subscribed; the selection timer is the watchdog.");
            return true;
        }
        catch (Exception ex)
        {
            Log?.Invoke("selection: event subscription failed (" + ex.Message + "); polling the selection instead.");
            UnsubscribeSelectionEvents();
            return false;
        }
    }
}
