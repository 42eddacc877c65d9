using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RallaVia.UI3;

namespace RallaVia.Client.UI3;

/// <summary>
/// The player window. Its Content is the menu (Home), a program's canvas, a warning, or the
/// welcome and wizard that come first while the device is not set up (Initialized not true).
/// </summary>
public partial class MainWindow : Window
{
  public ViewModel ViewModel { get; } = new();

  /// <summary>
  /// The dimming window of the brightness setting, while one is shown.
  /// </summary>
  public BlackOverlay? Overlay { get; set; }

  public event EventHandler<ViewModel>? ConfigurationSubmitted;
  public event EventHandler? Exiting;
  public event EventHandler? Playing;
  public event EventHandler? Stopped;

  public MainWindow()
  {
    DataContext = ViewModel;

    InitializeComponent();

    Welcome();

    // The welcome gives way to the menu once the settings say the device is set up.
    ViewModel.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(ViewModel.Initialized) && ViewModel.Initialized == true && Content is WelcomeControl)
        Content = Home;
    };
  }

  /// <summary>
  /// Shows an element (a warning) in place of whatever the window shows.
  /// </summary>
  public void Play(UIElement elem) => Content = elem;

  void Welcome()
  {
    var welcome = new WelcomeControl();

    welcome.SettingPressed += (_, _) => Wizard();
    welcome.AdvancePressed += (_, _) => { Content = Home; Settings(); };

    Content = welcome;
  }

  void Wizard()
  {
    var wizard = new QuickStart { DataContext = ViewModel };

    wizard.Exit += (_, _) => Welcome();
    wizard.Done += (_, _) =>
    {
      // What the wizard set (solution, premise server, kiosk defaults) is saved as the settings
      // form's is.
      ConfigurationSubmitted?.Invoke(this, ViewModel);

      Content = Home;
    };

    Content = wizard;
  }

  void Settings()
  {
    var form = new ConfigurationControl { DataContext = ViewModel };

    form.Submitted += (_, _) =>
    {
      ConfigurationSubmitted?.Invoke(this, ViewModel);
      Page.Content = null;
    };
    form.Cancelled += (_, _) => Page.Content = null;

    Page.Content = form;
  }

  void OnPlay(object? sender, EventArgs e)
  {
    Page.Content = null;
    Playing?.Invoke(this, EventArgs.Empty);
  }

  void OnSetting(object? sender, EventArgs e) => Wizard();

  void OnAdvance(object? sender, EventArgs e) => Settings();

  void OnLicense(object? sender, EventArgs e) => Page.Content = new LicenseControl { DataContext = ViewModel };

  void OnExit(object? sender, EventArgs e) => Exiting?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// Escape stops the program and brings back the menu.
  /// </summary>
  void OnKey(object sender, KeyEventArgs e)
  {
    if (e.Key != Key.Escape || Content == Home || Content is WelcomeControl || Content is QuickStart)
      return;

    Stopped?.Invoke(this, EventArgs.Empty);

    Navigation.Visibility = Visibility.Visible;
    Content = Home;
  }
}
