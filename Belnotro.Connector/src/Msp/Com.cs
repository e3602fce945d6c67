using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Belnotro.Connector.Msp;

internal static class ComErrors
{
    // RPC_E_SERVER_UNAVAILABLE, built from the Win32 error code.
    private static readonly HRESULT ServerUnavailable =
        PInvoke.HRESULT_FROM_WIN32(WIN32_ERROR.RPC_S_SERVER_UNAVAILABLE);

    /// <summary>True for "automation server is gone" results: MSP closed
    /// from under our reference (RPC_E_DISCONNECTED), or the server object is
    /// unreachable (RPC_E_SERVER_UNAVAILABLE).</summary>
    public static bool IsServerGone(COMException ex)
        => ex.HResult == (int)HRESULT.RPC_E_DISCONNECTED || ex.HResult == (int)ServerUnavailable;

    /// <summary>True for transient busy results: the call was rejected
    /// or is to be retried later.</summary>
    public static bool IsBusy(COMException ex)
        => ex.HResult == (int)HRESULT.RPC_E_SERVERCALL_RETRYLATER
        || ex.HResult == (int)HRESULT.RPC_E_CALL_REJECTED;
}

/// <summary>
/// IOleMessageFilter that retries rejected outbound calls while a retry scope
/// is open, and lets inbound calls and pending messages through.
/// </summary>
internal sealed class ComMessageFilter : IOleMessageFilter
{
    /// <summary>
    /// With a 10,000 ms window and a 200 ms delay, a busy call is retried about 50 times before it
    /// is given up.
    /// </summary>
    private const int DefaultRetryWindowMs = 10_000;
    private const int RetryDelayMs = 200;

    /// <summary>
    /// These are the COM SERVERCALL_ISHANDLED, SERVERCALL_RETRYLATER and PENDINGMSG_WAITDEFPROCESS
    /// values.
    /// </summary>
    private const int ServerCallIsHandled = 0;
    private const int ServerCallRetryLater = 2;
    private const int PendingMsgWaitDefProcess = 2;

    /// <summary>
    /// Static, so the instance COM holds and RetryScope share the same state.
    /// </summary>
    private static int _retryDepth;
    private static int _retryWindowMs = DefaultRetryWindowMs;
    private static bool _waitingTold;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    /// <summary>Fires (once per scope) when an outbound call finds the server
    /// busy and waits.</summary>
    public static event Action? Waiting;

    public static void Register()
    {
        // A message filter applies only to the calling thread, and only in a single-threaded
        // apartment.
        CoRegisterMessageFilter(new ComMessageFilter(), out _);
    }

    /// <summary>Enable retrying rejected calls until disposed.</summary>
    public static IDisposable RetryScope(int windowMs = DefaultRetryWindowMs)
    {
        _retryDepth++;
        // Reset so that each new scope raises Waiting at most once.
        _waitingTold = false;
        // The outer window is captured before it is overwritten, so Dispose restores it. For
        // example, an outer 10,000 ms scope with an inner 30,000 ms scope returns to 10,000 ms.
        var scope = new Scope(_retryWindowMs);
        _retryWindowMs = windowMs;
        return scope;
    }

    private sealed class Scope : IDisposable
    {
        private readonly int _previousWindowMs;
        private bool _disposed;
        public Scope(int previousWindowMs) => _previousWindowMs = previousWindowMs;

        public void Dispose()
        {
            // A second Dispose would otherwise drop the depth twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _retryDepth--;
            _retryWindowMs = _previousWindowMs;
        }
    }

    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        => ServerCallIsHandled;

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // Returning -1 cancels the call, and the caller gets the rejection as a COMException. Only
        // RETRYLATER rejections are retried.
        if (_retryDepth <= 0 || dwRejectType != ServerCallRetryLater || dwTickCount >= _retryWindowMs)
        {
            return -1;
        }

        if (!_waitingTold)
        {
            _waitingTold = true;
            Waiting?.Invoke();
        }

        // A non-negative value tells COM to retry after that many milliseconds.
        return RetryDelayMs;
    }

    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        => PendingMsgWaitDefProcess;
}
