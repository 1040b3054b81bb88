using System.Runtime.InteropServices;

namespace BrowserSeguro;

internal static class NativeActivity
{
    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    /// <summary>
    /// Tick of the last keyboard or mouse input in this session, on the 32-bit GetTickCount clock
    /// (it wraps); null when the call fails.
    /// </summary>
    internal static uint? LastInputTick()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? info.Time : null;
    }
}
