// Stands in for the package Vanara.PInvoke.User32, which is not served here: only the functions,
// structures and values that 032 W64 (and 007 App.cs) call, each declared through DllImport to user32.dll, so
// that on Windows they do the real work.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static class User32
{
    const string Lib = "user32.dll";

    public enum WindowMessage
    {
        WM_SYSCOMMAND = 0x0112,
        WM_POWERBROADCAST = 0x0218,
    }

    public enum PowerBroadcastType
    {
        PBT_POWERSETTINGCHANGE = 0x8013,
    }

    public enum SystemMetric
    {
        SM_XVIRTUALSCREEN = 76,
        SM_YVIRTUALSCREEN = 77,
        SM_CXVIRTUALSCREEN = 78,
        SM_CYVIRTUALSCREEN = 79,
        SM_CMONITORS = 80,
        SM_REMOTESESSION = 0x1000,
    }

    public enum INPUTTYPE : uint
    {
        INPUT_MOUSE = 0,
    }

    [Flags]
    public enum MOUSEEVENTF : uint
    {
        MOUSEEVENTF_MOVE = 0x0001,
    }

    public enum DEVICE_NOTIFY : uint
    {
        DEVICE_NOTIFY_WINDOW_HANDLE = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public MOUSEEVENTF dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Only the mouse member of the union is declared; it is the largest, so the size matches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public INPUTTYPE type;
        public MOUSEINPUT mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    /// <summary>
    /// A device context of the screen, released when disposed.
    /// </summary>
    public sealed class SafeReleaseHDC() : SafeHandle(IntPtr.Zero, true)
    {
        public bool IsNull => handle == IntPtr.Zero;

        public override bool IsInvalid => IsNull;

        protected override bool ReleaseHandle() => ReleaseDC(IntPtr.Zero, handle) != 0;
    }

    /// <summary>
    /// A power setting registration, unregistered when disposed unless its ownership was released.
    /// </summary>
    public sealed class SafeHPOWERNOTIFY() : SafeHandle(IntPtr.Zero, true)
    {
        public override bool IsInvalid => handle == IntPtr.Zero;

        public IntPtr ReleaseOwnership()
        {
            var h = handle;
            SetHandleAsInvalid();
            return h;
        }

        protected override bool ReleaseHandle() => UnregisterPowerSettingNotification(handle);

        public static bool operator ==(SafeHPOWERNOTIFY h, IntPtr p) => h.handle == p;

        public static bool operator !=(SafeHPOWERNOTIFY h, IntPtr p) => h.handle != p;

        public override bool Equals(object? obj) => ReferenceEquals(this, obj);

        public override int GetHashCode() => handle.GetHashCode();
    }

    [DllImport(Lib)]
    public static extern int GetSystemMetrics(SystemMetric nIndex);

    [DllImport(Lib)]
    public static extern SafeReleaseHDC GetDC(HWND hWnd);

    [DllImport(Lib)]
    static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport(Lib, SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    // 007 App.cs: is the player window still in the foreground?
    [DllImport(Lib)]
    public static extern HWND GetForegroundWindow();

    [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern HWND FindWindow(string? lpClassName, string? lpWindowName = null);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(HWND hWnd, ShowWindowCommand nCmdShow);

    [DllImport(Lib, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(HWND hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport(Lib, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport(Lib, SetLastError = true)]
    public static extern SafeHPOWERNOTIFY RegisterPowerSettingNotification(IntPtr hRecipient, in Guid PowerSettingGuid, DEVICE_NOTIFY Flags);

    [DllImport(Lib, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool UnregisterPowerSettingNotification(IntPtr Handle);
}
