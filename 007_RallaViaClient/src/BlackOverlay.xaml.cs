using System.Windows;

namespace RallaVia.Client.UI3;

/// <summary>
/// A borderless black window over the whole screen; its Opacity dims the display when the device
/// has no brightness control of its own.
/// </summary>
public partial class BlackOverlay : Window
{
  public BlackOverlay()
  {
    InitializeComponent();
  }
}
