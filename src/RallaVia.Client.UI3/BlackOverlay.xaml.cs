using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RallaVia.Client.UI3;

/// <summary>
/// A borderless black window over the whole screen; its Opacity dims the display when the device
/// has no brightness control of its own. Clicks and touches go through it to the player.
/// </summary>
public partial class BlackOverlay : Window
{
  public BlackOverlay()
  {
    InitializeComponent();
  }

  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);

    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20;

    var hwnd = new WindowInteropHelper(this).Handle;

    SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT);
  }

  [DllImport("user32.dll")]
  static extern int GetWindowLong(IntPtr hwnd, int index);

  [DllImport("user32.dll")]
  static extern int SetWindowLong(IntPtr hwnd, int index, int style);
}
