using System.Runtime.InteropServices;

namespace Belnotro.Connector.Msp;

/// <summary>The Windows calls the session makes: the Running Object Table lookup and the few
/// user32 reads behind <see cref="MspUiState"/>.</summary>
internal static class NativeMethods
{
    /// <summary>MK_E_UNAVAILABLE: no object of that class is registered as running.</summary>
    private const int MkEUnavailable = unchecked((int)0x800401E3);

    /// <summary>The running instance registered for <paramref name="progId"/> in the Running
    /// Object Table, or null when none is running. Other failures throw.</summary>
    public static object? TryGetActiveObject(string progId)
    {
        try { return Marshal.GetActiveObject(progId); }
        catch (COMException ex) when (ex.HResult == MkEUnavailable) { return null; }
    }

    public const uint GuiInMoveSize = 0x00000002;
    public const uint GuiInMenuMode = 0x00000004;
    public const uint GuiSystemMenuMode = 0x00000008;
    public const uint GuiPopupMenuMode = 0x00000010;

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GuiThreadInfo
    {
        public int cbSize;
        public uint flags;
        public IntPtr hwndActive;
        public IntPtr hwndFocus;
        public IntPtr hwndCapture;
        public IntPtr hwndMenuOwner;
        public IntPtr hwndMoveSize;
        public IntPtr hwndCaret;
        public Rect rcCaret;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowEnabled(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo info);
}
