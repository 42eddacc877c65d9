/*
 * Binds a WPF application to an IExpress host: it registers components and services, routes host
 * events onto the UI dispatcher to update the main window's view model, and turns window events
 * into config saves and program control. The entry overloads at the end run the whole chain. They
 * check for a single instance with a named mutex, raise process and UI-thread priority, and
 * register components and services. They then wire the view model and the window, and finally hand
 * the host to the caller's callback. Services must be registered before the view-model overloads
 * call app.Get for them. On Startup the window is shown, the host loop is awaited, and the window
 * is then closed. RelayCommand and Method adapt async callbacks into WPF commands and forward
 * their exceptions to the host through Emit.
 */
using Render = RallaVia.Render;
using License = RallaVia.License;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RallaVia.UI3;
using RallaVia.Client.UI3;
using System.Windows.Threading;
using Device = RallaVia.Device;
using Vanara.PInvoke;

namespace RallaVia.Client;

public static class App
{
  /// <summary>
  /// WPF command that starts its callback without waiting for it. CanExecute always returns true.
  /// </summary>
  public class RelayCommand : System.Windows.Input.ICommand
  {
    public event EventHandler? CanExecuteChanged;

    public Action<Exception>? Fail { get; init; }

    public Func<Task>? Then { get; init; }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
      // The returned task is discarded, so Execute returns at once. Only a faulted task reaches
      // Fail, and it arrives as the task's AggregateException.
      _ = Feedback().ContinueWith(t =>
      {
        if (t.IsFaulted && t.Exception is not null)
          Fail?.Invoke(t.Exception);
      });
    }

    public RelayCommand(Func<Task> cb) => Then = cb;

    /// <summary>
    /// Wraps a synchronous callback so both constructors store the same Func&lt;Task&gt; shape.
    /// </summary>
    public RelayCommand(Action cb) => Then = () =>
    {
      cb();
      return Task.CompletedTask;
    };

    /// <summary>
    /// A null Then yields a completed task, so Execute still has something to continue from.
    /// </summary>
    Task Feedback() => Then?.Invoke() ?? Task.CompletedTask;
  }

  /// <summary>
  /// Returns a wrapper that reports every failure of cb to the host except cancellation, and
  /// rethrows either way so the caller still sees the fault.
  /// </summary>
  public static Func<Task> Method(this IExpress o, Func<Task> cb)
  {
    return async () =>
    {
      try
      {
        await cb();
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (OperationFailed e)
      {
        o.Emit(e);
        throw;
      }
      catch (Exception e)
      {
        o.Emit(e);
        throw;
      }
    };
  }

  public static void On<T>(this IExpress o, DispatcherObject main, IExpress.AsyncEventHandler<CloudEvent<T>> cb)
  {
    // Each event is run synchronously on the dispatcher of main at Send priority, using the host's
    // cancellation token. Invoke returns the handler's Task once the handler returns, not once
    // that task finishes.
    o.On<T>((a, e) =>
    {
      return main.Dispatcher.Invoke(() =>
      {
        // A handler that returns null is turned into a completed task by the ?? below.
        return cb(a, e);
      }, DispatcherPriority.Send, o.Cancellation()) ?? Task.CompletedTask;
    });
  }

  public static void On<T>(this IExpress o, DispatcherObject main, EventHandler<CloudEvent<T>> cb)
  {
    // Synchronous handlers are adapted to the async overload, so they also run on the dispatcher.
    o.On<T>(main, (a, e) =>
    {
      cb(a, e);
      return Task.CompletedTask;
    });
  }

  public static void Setup(this Application main, ProcessPriorityClass priority) => Process.GetCurrentProcess().PriorityClass = priority;

  public static void Setup(this Application main, ThreadPriority priority) => main.Dispatcher.Thread.Priority = priority;

  public static void Setup(this Application main, IExpress app)
  {
    var entryAsm = System.Reflection.Assembly.GetExecutingAssembly();

    app.Home(entryAsm);
    app.Use(new Foundation.Component());
    app.Use(new Backend.Component());
    app.Use(new Generic.Component());
    app.Use(new Support.Component());
    app.Use(new Media.Component());

    app.Use<Render.IControl>(Drawing.Component.Core(main));

    app.Service<ILookup>(Lookup.Component.V4);
    app.Service(Repository.Component.V4);
    app.Service<IManagement>(Management.Component.V1);
    app.Service<IFacematch>(Facematch.Component.V4);
    app.Service<IObjectVA>(ObjectVA.Component.V4);
    app.Service<IPeopleCount>(PeopleCount.Component.V1);
    app.Service(Intelligence.Component.V2);

    // Marking the exception handled stops WPF from ending the process. The exception is forwarded
    // to the host instead.
    main.DispatcherUnhandledException += (_, e) =>
    {
      e.Handled = true;

      app.Emit(e.Exception);
    };
  }

  public static void Setup(this Application main, IExpress app, ViewModel model)
  {
    // The version label joins the version and the flavor variables with a space.
    app.On<ClientInitializing>(main, (_, e) =>
    {
      var ver = app.Get(Variable.RALLAVIA_VERSION);
      var flavor = app.Get(Variable.RALLAVIA_APPFLAVOR);

      model.Version = $"{ver} {flavor}";
    });

    app.On<RegistrationOccupied>(main, (_, e) =>
    {
      // FindResource throws when the key is missing. The ?? only covers a resource that exists but
      // is not a string.
      model.Register = main.FindResource("ec_nav_menu_reg_status_failure") as string ?? string.Empty;
    });

    app.On<RegistrationFound>(main, (_, e) =>
    {
      model.Register = main.FindResource("ec_nav_menu_reg_status_registering") as string ?? string.Empty;
    });

    app.On<DeviceTerminated>(main, (_, e) =>
    {
      model.Register = main.FindResource("ec_nav_menu_reg_status_revoking") as string ?? string.Empty;
    });

    app.On<MQTTConnecting>(main, (_, e) =>
    {
      model.Connection = main.FindResource("ec_nav_menu_mqtt_status_connecting") as string ?? string.Empty;
    });

    app.On<MQTTConnected>(main, (_, e) =>
    {
      model.Connection = main.FindResource("ec_nav_menu_mqtt_status_connected") as string ?? string.Empty;
    });

    app.On<MQTTDisconnected>(main, (_, e) =>
    {
      model.Connection = main.FindResource("ec_nav_menu_mqtt_status_idle") as string ?? string.Empty;
    });

    app.On<ProgramFetching>(main, (_, e) =>
    {
      model.Dispatch = main.FindResource("ec_nav_menu_delivery_status_dispatching") as string ?? string.Empty;
    });

    app.On<ProgramFetched>(main, (_, e) =>
    {
      model.Dispatch = main.FindResource("ec_nav_menu_delivery_status_standby") as string ?? string.Empty;
    });

    // Overload resolution picks one Setup per service type. Each app.Get here needs that service
    // to be registered by Setup(main, app) beforehand.
    Setup(main, app, model, app.Get<IConfig4>());
    Setup(main, app, model, app.Get<Render.IControl>());
    Setup(main, app, model, app.Get<License.IControl>());
    Setup(main, app, model, app.Get<ILookup>());
    Setup(main, app, model, app.Get<Player.IControl>());
    Setup(main, app, model, app.Get<IFacematch>());
    Setup(main, app, model, app.Get<IObjectVA>());
    Setup(main, app, model, app.Get<IPeopleCount>());

    // These defaults are applied after the handlers are registered and fill the status labels
    // until the first event changes them.
    model.Dispatch = main.FindResource("ec_nav_menu_delivery_status_standby") as string ?? string.Empty;
    model.Play = main.FindResource("ec_nav_menu_client_status_standby") as string ?? string.Empty;
    model.Connection = main.FindResource("ec_nav_menu_mqtt_status_idle") as string ?? string.Empty;
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, Player.IControl a)
  {
    app.On<ProgramPlayed>(main, (_, e) =>
    {
      // Sche is the schedule that was played; Sche.Elem is its program, and e.Data.Elem is the
      // element now playing.
      var sche = e.Data.Sche.Schema;
      var prog = e.Data.Sche.Elem.Schema;

      var startParts = new[] { sche.start_date, sche.start_time };
      // Empty parts are dropped before joining. For example, an empty start_date with start_time
      // 08:00 gives start = "08:00".
      var start = string.Join(' ', startParts.Where(part => !string.IsNullOrEmpty(part)));

      var endParts = new[] { sche.end_date, sche.end_time };
      var end = string.Join(' ', endParts.Where(part => !string.IsNullOrEmpty(part)));

      model.Play = main.FindResource("ec_nav_menu_client_status_playing") as string ?? string.Empty;

      model.Schedule = sche.source_skd_id?.ToString() ?? string.Empty;

      // An empty side is dropped, so start "08:00" with an empty end shows just "08:00" with no
      // dash.
      model.Period = string.Join(" - ", new[] { start, end }.Where(time => !string.IsNullOrEmpty(time)));

      // The program name is added only when its id differs from the element's id. Element "Promo"
      // in program "Loop" shows "Promo/Loop"; with equal ids it shows "Promo".
      var names = new[] { e.Data.Elem.Schema.name, prog.id != e.Data.Elem.Schema.id ? prog.name : null };
      model.Program = string.Join('/', names.Where(name => !string.IsNullOrEmpty(name)));
    });

    // Closing a program resets every playback field that ProgramPlayed filled in.
    app.On<ProgramClosed>(main, (_, e) =>
    {
      model.Play = main.FindResource("ec_nav_menu_client_status_standby") as string ?? string.Empty;

      model.Schedule = string.Empty;

      model.Period = string.Empty;

      model.Program = string.Empty;
    });
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, ILookup a)
  {
    // Runs on the dispatcher so that Lookuping is read and cleared on the same thread that Lookup
    // uses.
    model.LookupCancel = () =>
    {
      return main.Dispatcher.Invoke(() =>
      {
        model.Lookuping?.Cancel();

        model.Lookuping = null;

        return Task.CompletedTask;
      });
    };

    model.Lookup = () =>
    {
      // Invoke with an async lambda returns its Task. The part before the first await runs on the
      // UI thread, and the rest resumes there.
      return main.Dispatcher.Invoke(async () =>
      {
        var ctx = app.Context();
        var lookup = ctx.Get<ILookup>();

        // Any lookup still running is cancelled, and the new context replaces it, so only one
        // lookup at a time owns Lookuping.
        model.Lookuping?.Cancel();

        model.Lookuping = ctx;

        // In private mode the code is fetched for the site before the site is set on the lookup.
        // In the other branch the site is cleared first.
        if (model.Solution == IExpress.Private)
        {
          var site = model.CloudUrl is null ? null : Format.Url(model.CloudUrl, Uri.UriSchemeHttps);

          model.LookupCode = await lookup.LookupCode(ctx, site);

          lookup.Set(ctx, site);

          await lookup.Lookup(ctx);

          // The solution is saved only after the lookup succeeds. A thrown lookup skips the save
          // and leaves the stored solution unchanged.
          ctx.Cfg<DeviceSolution>().Save(ctx, new DeviceSolution(IExpress.Private) { PortalUrl = site });
        }
        else
        {
          lookup.Set(ctx, null);

          model.LookupCode = await lookup.LookupCode(ctx);
          // Any cloud URL the user entered is dropped when the solution is not private.
          model.CloudUrl = null;

          await lookup.Lookup(ctx);

          ctx.Cfg<DeviceSolution>().Save(ctx, new DeviceSolution(IExpress.Release));
        }
      });
    };
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, License.IControl lic)
  {
    app.On<LicenseActivated>(main, (_, e) =>
    {
      // The expiry is shown in local time in the short "g" format, or left empty when the
      // certificate has no end date.
      model.LicenseExpiration = e.Data.Cert.Content.ValidEnd?.ToLocalTime().ToString("g") ?? string.Empty;
      model.LicenseExpired = false;
      model.License = e.Data.Cert.Content.ProductName;
    });

    app.On<LicenseExpired>(main, (_, e) =>
    {
      model.LicenseExpired = true;
      model.License = string.Empty;
    });

    // The lic.Activated flag is read synchronously. The Task wrapper only fits the async delegate
    // type.
    model.LicenseActivated = async () =>
    {
      await Task.CompletedTask;

      _ = app.Next();

      return lic.Activated;
    };

    model.LicenseValidate = async () =>
    {
      await Task.CompletedTask;

      _ = app.Next();

      // The product name is kept only while the license is active. Otherwise it is cleared.
      model.License = lic.Activated ? model.License : string.Empty;
    };

    // Handles failures the same way as Method: cancellation is rethrown as is, and any other
    // exception is emitted to the host and then rethrown.
    model.LicenseActivate = async (text) => { try { var ctx = app.Next(); await lic.Activate(ctx, text); } catch (OperationCanceledException) { throw; } catch (OperationFailed e) { app.Emit(e); throw; } catch (Exception e) { app.Emit(e); throw; } };

    // Requests a trial activation inside the same error-reporting wrapper.
    model.LicenseTrial = app.Method(() =>
    {
      var ctx = app.Next();

      return lic.Activate(ctx, License.Kind.Trial);
    });

    model.GenerateLicenseRequest = new RelayCommand(Format.Action(app, () =>
    {
      var ctx = app.Next();
      // The query supplies the suggested file name and the credential text that is written to the
      // file.
      var lcq = lic.GeneratorQuery(ctx);

      var dialog = new Microsoft.Win32.SaveFileDialog
      {
        Filter = "Text files (*.txt)|*.txt",
        Title = "Save File",
        FileName = lcq.name,
        DefaultExt = ".txt"
      };

      // If the dialog is cancelled or closed, nothing is written and no toast is shown.
      if (!dialog.ShowDialog().GetValueOrDefault())
        return;

      File.WriteAllText(dialog.FileName, lcq.credential);

      ToastControl.Successful.Show(main.MainWindow, "Save Successful");
    }));

    model.ImportLicense = new RelayCommand(app.Method(async () =>
    {
      var dialog = new Microsoft.Win32.OpenFileDialog
      {
        Filter = "License files (*.lic)|*.lic",
        Title = "Import License",
        DefaultExt = ".lic"
      };

      // The context is created only after a file is chosen, so cancelling the dialog does nothing.
      if (!dialog.ShowDialog().GetValueOrDefault())
        return;

      var ctx = app.Next();

      // The chosen path becomes a file-scheme URL. A null result throws InvalidFormat, which
      // Method emits before rethrowing.
      var dat = Format.Url(dialog.FileName, "file") ?? throw new InvalidFormat(ctx) { Detail = "Invalid file path" };

      await lic.Activate(ctx, dat);
    }));
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, Render.IControl a)
  {
    // Shows the installed package's type and version, or "N/A" when the search finds no package
    // with that name.
    app.On<ClientInitializing>(main, (_, e) =>
    {
      var ctx = app.Context(e);

      var klite = app.Get<Software.IControl>().Search(ctx)
        .Where(p => p.Name == Software.PKG.KLite)
        .FirstOrDefault()
        ;


      model.Klite = klite == null ? "N/A" : $"{klite.Type}/{klite.Version}";
    });

    app.On<ClientInitializing>(main, (_, e) =>
    {
      var ctx = app.Context(e);

      var vlc = app.Get<Software.IControl>().Search(ctx)
        .Where(p => p.Name == Software.PKG.VLC)
        .FirstOrDefault()
        ;


      // Only the version is shown for this package, unlike the type/version pair above.
      model.VLC = vlc == null ? "N/A" : $"{vlc.Version}";
    });
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, IConfig4 a)
  {
    // Mirrors a saved solution into the view model and then refreshes the lookup code.
    app.On<ConfigUpdated<DeviceSolution>>(main, async (_, e) =>
    {
      var ctx = app.Context(e);
      var lookup = ctx.Get<ILookup>();

      var next = e.Data.Next;

      model.CloudUrl = next?.PortalUrl?.ToString();

      // A missing config or empty type falls back to Release.
      model.Solution = string.IsNullOrEmpty(next?.Type) ? IExpress.Release : new IExpress.Mode(next.Type);

      model.LookupCode = await lookup.LookupCode(ctx);
    });

    app.On<ConfigUpdated<DevicePreference>>(main, (_, e) =>
    {
      var next = e.Data.Next;

      // A missing preference config turns every option off.
      model.Topmost = next?.ShowTopmost ?? false;
      model.HideCursor = next?.HideCursor ?? false;
      model.HideTaskbar = next?.HideTaskbar ?? false;
      model.AllowWebInput = next?.AllowWebInput ?? false;
      model.AllowScreenTouch = next?.AllowScreenTouch ?? false;
    });

    app.On<ConfigUpdated<DeviceConnection>>(main, (_, e) =>
    {
      var next = e.Data.Next;

      var ctx = app.Context(e);

      // Both flags follow whether a connection config exists.
      model.Initialized = next is not null;
      model.Lookuped = next is not null;


      // Without a remote URL, the server shown is localhost on port 80.
      model.Server = next?.RemoteUrl is null ? new("http://localhost:80") : new UriBuilder(next.RemoteUrl);

      var port = model.Server.Port;

      // Only Premise shows the real host. Other modes show "Cloud", so this depends on
      // model.Solution already being up to date.
      var host = model.Solution == IExpress.Premise ? model.Server.Host : "Cloud";

      model.Conninfo = $"{host}/{port}";

      // For example, a remote URL on port 443 outside Premise mode gives "Cloud/443/HTTPS".
      if (port == 443)
        model.Conninfo += "/HTTPS";
    });

    app.On<ConfigUpdated<DeviceInformation>>(main, (_, e) =>
    {
      var next = e.Data.Next;

      // A null config or null field keeps the value already in the model.
      model.DeviceName = next?.ClientName ?? model.DeviceName;

      model.ClientId = next?.ClientId ?? model.ClientId;
    });

    app.On<ClientInitializing>(main, (_, e) =>
    {
      var ctx = app.Context();

      // The Find results are discarded here. Only the connection config is used, to set the two
      // flags.
      _ = ctx.Cfg<DeviceSolution>().Find(ctx);
      _ = ctx.Cfg<DevicePreference>().Find(ctx);
      _ = ctx.Cfg<DeviceInformation>().Find(ctx);

      var next = ctx.Cfg<DeviceConnection>().Find(ctx);

      model.Initialized = next is not null;
      model.Lookuped = next is not null;
    });
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, IFacematch a)
  {
    // This handler is registered directly on the host without the dispatcher wrapper. A config
    // without a primary server URI hides the panel and clears its text.
    app.On<ConfigUpdated<IFacematch.Config>>((_, e) =>
    {
      if (e.Data.Next?.Primary?.ServerUri is null)
      {
        model.FaceMatchShow = Visibility.Collapsed;
        model.FaceMatchHost = string.Empty;
        model.FaceMatchConn = string.Empty;
        return;
      }

      model.FaceMatchShow = Visibility.Visible;
    });

    app.On<FacematchUnreachable>(main, (_, e) =>
    {
      model.FaceMatchConn = "Error(Host Unreachable)";
    });

    app.On<FacematchConnecting>(main, (_, e) =>
    {
      model.FaceMatchConn = "Connecting";

      model.FaceMatchHost = $"{e.Data.Uri.Host}:{e.Data.Uri.Port}";
    });

    // Status 200 shows "Success". Any other status shows code and message, such as 503 with "busy"
    // giving "Error(503:busy)".
    app.On<FacematchReplied>(main, (_, e) =>
    {
      if (e.Data.Reply.statusCode == 200)
      {
        model.FaceMatchConn = "Success";
        return;
      }

      model.FaceMatchConn = $"Error({e.Data.Reply.statusCode}:{e.Data.Reply.message})";
    });
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, IObjectVA a)
  {
    // Uses the same show/hide rule as the face-match panel, applied to the ObjectVA fields.
    app.On<ConfigUpdated<IObjectVA.Config>>((_, e) =>
    {
      if (e.Data.Next?.Primary?.ServerUri is null)
      {
        model.ObjectVAShow = Visibility.Collapsed;
        model.ObjectVAHost = string.Empty;
        model.ObjectVAConn = string.Empty;
        return;
      }

      model.ObjectVAShow = Visibility.Visible;
    });

    app.On<ObjectVAUnreachable>(main, (_, e) =>
    {
      model.ObjectVAConn = "Error(Host Unreachable)";
    });

    app.On<ObjectVAConnecting>(main, (_, e) =>
    {
      model.ObjectVAConn = "Connecting";

      model.ObjectVAHost = $"{e.Data.Uri.Host}:{e.Data.Uri.Port}";
    });

    // Status 200 shows "Success". Otherwise the code and message are shown.
    app.On<ObjectVAReplied>(main, (_, e) =>
    {
      if (e.Data.Reply.statusCode == 200)
      {
        model.ObjectVAConn = "Success";
        return;
      }

      model.ObjectVAConn = $"Error({e.Data.Reply.statusCode}:{e.Data.Reply.message})";
    });
  }

  public static void Setup(this Application main, IExpress app, ViewModel model, IPeopleCount a)
  {
    // Uses the same show/hide rule for the people-count fields.
    app.On<ConfigUpdated<IPeopleCount.Config>>((_, e) =>
    {
      if (e.Data.Next?.Primary?.ServerUri is null)
      {
        model.PeopleCountShow = Visibility.Collapsed;
        model.PeopleCountHost = string.Empty;
        model.PeopleCountConn = string.Empty;
        return;
      }

      model.PeopleCountShow = Visibility.Visible;
    });

    app.On<PeopleCountUnreachable>(main, (_, e) =>
    {
      model.PeopleCountConn = "Error(Host Unreachable)";
    });

    app.On<PeopleCountConnecting>(main, (_, e) =>
    {
      model.PeopleCountConn = "Connecting";

      model.PeopleCountHost = $"{e.Data.Uri.Host}:{e.Data.Uri.Port}";
    });

    // Status 200 shows "Success". Otherwise the code and message are shown.
    app.On<PeopleCountReplied>(main, (_, e) =>
    {
      if (e.Data.Reply.statusCode == 200)
      {
        model.PeopleCountConn = "Success";
        return;
      }

      model.PeopleCountConn = $"Error({e.Data.Reply.statusCode}:{e.Data.Reply.message})";
    });
  }

  public static void Setup(this Application main, IExpress app, MainWindow player)
  {
    player.Title = app.Get(Variable.RALLAVIA_PROJECTNAME);

    player.ConfigurationSubmitted += (_, model) =>
    {
      var ctx = app.Context();

      var info = ctx.Cfg<DeviceInformation>();
      // The previous record is copied through the copy constructor, so fields the form does not
      // edit are kept.
      var prevInfo = info.Find(ctx) ?? new DeviceInformation();

      info.Save(ctx, new(prevInfo)
      {
        ClientName = model.DeviceName
      });

      var pref = ctx.Cfg<DevicePreference>();
      var prevPref = pref.Find(ctx) ?? new DevicePreference();

      pref.Save(ctx, new(prevPref)
      {
        ShowTopmost = model.Topmost,
        HideCursor = model.HideCursor,
        HideTaskbar = model.HideTaskbar,
        AllowWebInput = model.AllowWebInput,
        AllowScreenTouch = model.AllowScreenTouch
      });

      ctx.Cfg<DeviceSolution>().Save(ctx, new DeviceSolution(model.Solution));

      // A connection is saved, and the model marked initialized, only for Premise. Other modes get
      // their connection through lookup.
      if (model.Solution == IExpress.Premise)
      {
        ctx.Cfg<DeviceConnection>().Save(ctx, new DeviceConnection(model.Server.Uri));
        model.Initialized = true;
      }
    };

    player.SourceInitialized += (_, _) =>
    {
      var ctx = app.Context();

      // The window handle exists only once the source is initialized, which is why the hook is
      // added here.
      var helper = new WindowInteropHelper(player);

      var source = HwndSource.FromHwnd(helper.Handle);

      var desktop = ctx.Get<Device.IDesktop>();

      source.AddHook(desktop.ProcHook(ctx).Invoke);
    };

    player.Exiting += (_, _) => app.Quit();

    player.Playing += (_, _) =>
    {
      var ctx = app.Context();

      ctx.Get<Program.IControl>().Back(ctx);
    };

    player.Stopped += (_, _) =>
    {
      var ctx = app.Context();

      ctx.Get<Program.IControl>().Lock(ctx, "user stopped");
    };

    // Emits a focus-loss notice only when the window is visible, topmost, the host is not
    // cancelled, and the foreground window is really another window.
    player.Deactivated += (_, _) =>
    {
      if (player.Visibility != Visibility.Visible)
        return;

      if (!player.Topmost)
        return;

      if (app.Cancelled())
        return;

      var curr = User32.GetForegroundWindow();
      var hand = new WindowInteropHelper(player).Handle;

      if (curr == (HWND)hand)
        return;

      app.Next().Emit(new RenderNotified("lose focus"));
    };

    // While topmost and not cancelled, closing is refused and a notice is emitted. Once either
    // condition is false, the window closes normally.
    player.Closing += (_, e) =>
    {
      if (!player.Topmost)
        return;

      if (app.Cancelled())
        return;

      app.Next().Emit(new RenderNotified("refuse to close unexpectedly"));

      e.Cancel = true;
    };

    app.On<ProgramStopped>(main, (_, e) =>
    {
      // Canvas content is removed. Any other element left in the window is resized to match it.
      if (player.Content is Canvas)
        player.Content = null;

      if (player.Content is FrameworkElement ele)
      {
        ele.Height = player.Height;
        ele.Width = player.Width;
      }
    });

    app.On<LicenseExpired>(main, (_, _) =>
    {
      player.Play(new LicenseExpiredWarning());
    });

    app.On<LicenseRequired>(main, (_, _) =>
    {
      player.Play(new OfflineWarning());
    });

    // Activation removes either license warning, but only if that warning is the current content.
    app.On<LicenseActivated>(main, (_, _) =>
    {
      if (player.Content is LicenseExpiredWarning)
        player.Content = null;

      if (player.Content is OfflineWarning)
        player.Content = null;
    });

    // Runs on the dispatcher, so the desktop service can call it from any thread.
    Action<IContext, uint> BrightnessOverlay = (o, percent) =>
    {
      main.Dispatcher.Invoke(() =>
      {
        // 100 percent or more means full brightness, so the overlay is closed and released.
        if (percent >= 100)
        {
          var ol = player.Overlay;
          player.Overlay = null;
          ol?.Close();
          return;
        }

        // Owned by the player, the overlay stays above it and closes with it.
        player.Overlay ??= new BlackOverlay { Owner = player };
        // Opacity is the missing brightness, capped at 0.95. For example, 30 percent gives 0.7,
        // and 0 percent gives 0.95 instead of 1.
        player.Overlay.Opacity = Math.Min(1d - (Math.Max(percent, 0d) / 100), 0.95);
        player.Overlay.Show();
        // Focus is returned to the player after Show.
        _ = player.Focus();
      });
    };

    app.On<ConfigUpdated<IBackend4.ApiV3EdgeDevAttribute>>((_, e) =>
    {
      var prev = e.Data.Prev;
      var next = e.Data.Next;

      // Acts only when the flag changes. A missing attribute counts as false.
      if (next?.black_overlay_for_brightness == prev?.black_overlay_for_brightness)
        return;

      var enabled = next?.black_overlay_for_brightness ?? false;

      var ctx = app.Next(e);

      // Passing null instead of the callback switches the overlay off.
      ctx.Get<Device.IDesktop>().Brightness(ctx, enabled ? BrightnessOverlay : null);
    });

    main.Startup += async (_, _) =>
    {
      player.Show();

      // The window stays shown for as long as the host loop runs and is closed once the loop
      // returns.
      await app.Loop(TaskScheduler.Default);

      player.Close();
    };
  }

  public static bool Setup(this Application main, Action<IExpress> cb)
  {
    // The mutex name is shared across processes. once is false when another process already holds
    // it.
    var mutex = new Mutex(true, "158F960A-BAF0-4265-885A-RALLAVIAv3", out var once);

    main.Exit += (_, _) => mutex.Dispose();

    // A second instance returns false before any host, window, or handler is created.
    if (!once)
      return false;

    var app = new IExpress.App(IExpress.Default);
    var player = new MainWindow();

    main.Setup(ProcessPriorityClass.AboveNormal);

    main.Setup(ThreadPriority.Highest);

    // Components and services are registered before the view-model overload, which fetches them
    // with app.Get.
    main.Setup(app);

    main.Setup(app, player.ViewModel);

    main.Setup(app, player);

    // The callback runs last, after every handler is in place.
    cb(app);

    return true;
  }

  public static bool Setup(this Application main, Action cb)
  {
    // cb runs before the single-instance check, so it also runs in an instance that then returns
    // false.
    cb();

    return main.Setup();
  }

  public static bool Setup(this Application main)
  {
    // Same as the callback overload, with a callback that does nothing.
    return main.Setup(_ => { });
  }
}
