namespace Belnotro.Connector.Msp;

/// <summary>
/// Whether MS Project's own window is in the user's hands right now: a modal dialog open (it
/// disables the main window), or a menu, a move/size loop or a mouse capture in progress on its UI
/// thread. Read from the main window through user32; where that cannot be read (no such window,
/// or no user32 on this platform) both answers are false, and the COM calls' own busy codes stay
/// the guard.
/// </summary>
internal sealed class MspUiState
{
    /// <summary>The window class of MS Project's main frame.</summary>
    private const string MainWindowClass = "JWinproj-WhimperMainClass";

    private IntPtr _mainWindow;
    private uint _uiThread;
    /// <summary>Set once user32 turned out to be missing, so the lookups stop trying.</summary>
    private bool _unavailable;

    /// <summary>Find the attached instance's main window again (after an attach).</summary>
    public void Rebind()
    {
        _mainWindow = IntPtr.Zero;
        _uiThread = 0;
        Bind();
    }

    public bool IsModalDialogOpen()
    {
        if (!Bound()) return false;
        try { return !NativeMethods.IsWindowEnabled(_mainWindow); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _unavailable = true; return false; }
    }

    public bool IsBusyWithUser()
    {
        if (!Bound()) return false;
        if (IsModalDialogOpen()) return true;
        try
        {
            var info = new NativeMethods.GuiThreadInfo { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.GuiThreadInfo>() };
            if (!NativeMethods.GetGUIThreadInfo(_uiThread, ref info)) return false;
            const uint userModes = NativeMethods.GuiInMoveSize | NativeMethods.GuiInMenuMode
                                   | NativeMethods.GuiSystemMenuMode | NativeMethods.GuiPopupMenuMode;
            return (info.flags & userModes) != 0 || info.hwndCapture != IntPtr.Zero;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _unavailable = true; return false; }
    }

    /// <summary>True when a live main window is known, looking it up again when it went away.</summary>
    private bool Bound()
    {
        if (_unavailable) return false;
        try
        {
            if (_mainWindow != IntPtr.Zero && NativeMethods.IsWindow(_mainWindow)) return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _unavailable = true; return false; }
        return Bind();
    }

    private bool Bind()
    {
        if (_unavailable) return false;
        try
        {
            var window = NativeMethods.FindWindow(MainWindowClass, null);
            if (window == IntPtr.Zero) return false;
            _uiThread = NativeMethods.GetWindowThreadProcessId(window, out _);
            _mainWindow = window;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
            return false;
        }
    }
}
