using Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp;

/// <summary>
/// One connector write as one entry on MS Project's undo stack: opens an undo transaction under the
/// label (<see cref="Belnotro.Protocol.TransactionLabel"/>) and closes it on dispose. Scopes nest
/// (a batch's calls each open their own): only the outermost opens and closes the transaction, so
/// the whole batch stays one Ctrl+Z under the batch's label.
/// </summary>
internal sealed class MspWriteScope : IDisposable
{
    private static int _depth;
    private static Application? _openOn;

    /// <summary>Why the last transaction close failed; null after a clean close.</summary>
    public static string? LastCloseError { get; private set; }

    /// <summary>True while a scope holds an undo transaction open.</summary>
    public static bool IsOpen => _depth > 0;

    private bool _disposed;

    /// <summary>Open a write scope on <paramref name="project"/>'s application. An open that MS
    /// Project refuses throws, and no scope is counted.</summary>
    public static MspWriteScope Open(Application? app, Project project, string label)
    {
        if (_depth == 0 && app is not null)
        {
            app.OpenUndoTransaction(label, Type.Missing);
            _openOn = app;
        }
        _depth++;
        return new MspWriteScope();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (--_depth > 0) return;
        _depth = 0;
        var app = _openOn;
        _openOn = null;
        if (app is null) return;
        try
        {
            app.CloseUndoTransaction();
            LastCloseError = null;
        }
        catch (Exception ex)
        {
            // The write itself is done; the failed close is kept for the undo verb's diagnostics.
            LastCloseError = ex.Message;
        }
    }
}
