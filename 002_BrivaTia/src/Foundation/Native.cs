using System.Runtime.InteropServices;

namespace BrivaTia.Foundation;

/// <summary>The Win32 calls the app makes outside WPF and WinForms.</summary>
public static class Native
{
    /// <summary>Lets the process with this id (-1: any process) take the foreground.</summary>
    [DllImport("user32", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32")]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32", SetLastError = true)]
    internal static extern bool DestroyIcon(nint icon);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ReasonContext
    {
        public uint Version;             // POWER_REQUEST_CONTEXT_VERSION
        public uint Flags;               // POWER_REQUEST_CONTEXT_SIMPLE_STRING
        [MarshalAs(UnmanagedType.LPWStr)] public string Reason;
    }

    [DllImport("kernel32", SetLastError = true)]
    internal static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool PowerClearRequest(nint request, int type);
}

/// <summary>
/// A Windows power request that keeps the PC (not the screen) from sleeping while held
/// (PowerRequestSystemRequired). Made on first hold; given back by <see cref="Update"/>(false) and Dispose.
/// </summary>
public sealed class PowerRequest : IDisposable
{
    private const int SystemRequired = 1;
    private nint _handle;

    /// <summary>Whether the request is held now.</summary>
    public bool Held { get; private set; }

    /// <summary>Holds or gives back the request; failures leave <see cref="Held"/> false.</summary>
    public void Update(bool hold)
    {
        if (hold == Held) return;
        if (hold)
        {
            if (_handle == 0)
            {
                var reason = new Native.ReasonContext { Version = 0, Flags = 1, Reason = T.Get("power.reason") };
                _handle = Native.PowerCreateRequest(ref reason);
                if (_handle == -1) _handle = 0;   // INVALID_HANDLE_VALUE
            }
            Held = _handle != 0 && Native.PowerSetRequest(_handle, SystemRequired);
        }
        else
        {
            Native.PowerClearRequest(_handle, SystemRequired);
            Held = false;
        }
    }

    public void Dispose()
    {
        Update(false);
        if (_handle != 0) Native.CloseHandle(_handle);
        _handle = 0;
    }
}
