// Stands in for LibVLCSharp.WPF's VideoView (that package is not served): a control holding a
// native child window, into which LibVLC (LibVLCSharp) draws the video of its MediaPlayer through
// MediaPlayer.Hwnd. Only the members 011 Drawing calls.
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    readonly Host host = new();
    MediaPlayer? player;

    public VideoView()
    {
        Content = host;
        host.Created += (_, _) => Attach();
    }

    /// <summary>
    /// The player drawing into this view; it is handed the window as soon as both exist.
    /// </summary>
    public MediaPlayer? MediaPlayer
    {
        get => player;
        set
        {
            player = value;
            Attach();
        }
    }

    void Attach()
    {
        if (player is not null && host.Handle != IntPtr.Zero)
            player.Hwnd = host.Handle;
    }

    public void Dispose() => host.Dispose();

    sealed class Host : HwndHost
    {
        public event EventHandler? Created;

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;

            var hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 0, 0, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            // Handle is set once this returns.
            Dispatcher.BeginInvoke(() => Created?.Invoke(this, EventArgs.Empty));

            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr hwnd);
    }
}
