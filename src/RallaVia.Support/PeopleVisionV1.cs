/*
 * Connects the device to a VisionSense people-counting server and turns its websocket entry-group
 * reports into sensor values and device status reports. Settings arrive in heartbeats as a
 * peoplecapacity mode, which PeopleVision(Mode) turns into a PeopleVision link; it is stored with
 * a non-empty password encrypted. Each ConfigUpdated either starts Listen or calls Close. Listen
 * keeps one websocket loop per instance by cancelling the running context before starting another.
 * Received text becomes PeopleVisionReported or PeopleVisionReplied; reports are summed into
 * PeopleVisionCounted and then sensor values, while connection events become SRP status reports.
 */
namespace RallaVia.Support;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Channel = IBackend4.ApiV3EdgeDevSrpChannel;
using ChArea = IBackend4.ApiV3EdgeDevSrpChannelArea;
using ChGrp = IBackend4.ApiV3EdgeDevSrpChannelAreaGroup;
using DevCommand = IBackend4.ApiV3MQTTDevCommand;
using Mode = IBackend4.ApiV3EdgeDevAttributePeopleVision;
using Sensor = RallaVia.PeopleVision.Sensor;
using Report = IBackend4.ApiV3EdgeDevSrpQuery;
using Sense = Proto.Scms.V3.Vision.Sense;
using State = IBackend4.ApiV3EdgeDevSrpState;
using Status = IBackend4.ApiV3EdgeDevSrpError;
using WS = WebSocket;

internal record PeopleVisionV1 : PeopleVision.IControl, IComponent
{
  /// <summary>
  /// Context of the current listen loop, guarded by the lock; null when nothing is listening.
  /// </summary>
  internal IContext? running;

  public Task Listen( IContext o, PeopleVision a)
  {
    // Swapping under the lock means a second Listen call cancels the first loop before its own
    // context exists, so two overlapping configs never both stay connected.
    lock (this)
    {
      running?.Cancel();
      // From here on `o` is the new child context, so every emitted event and every cancellation
      // belongs to this loop only.
      o = running = o.Next();
    }

    return o.Then(() =>
    {
      var act = o.Get<WS.IControl>();
      // Without a configured RetryDelay, reconnect attempts wait 60 seconds.
      var cli = act.Client(new WS(a.RetryDelay ?? TimeSpan.FromSeconds(60))
      {
        Unexpected = (ex) => o.Emit(ex),
        Unreached = (Unreachable ex) => o.Emit(new PeopleVisionUnreachable()),
        Failed = (OperationFailed ex) => o.Emit(
          new PeopleVisionReplied(ex.Status, ex.Detail ?? ex.Title)
        ),
        Disconnecting = () => o.Emit(new PeopleVisionDisconnecting()),
        Disconnected = () => o.Emit(new PeopleVisionDisconnected()),
        Connecting = () => o.Emit(new PeopleVisionConnecting(a.ServerUrl)),
        Connected = () => o.Emit(new PeopleVisionConnected()),
        Retrying = (TimeSpan delay) => o.Emit(new PeopleVisionRetrying(delay)),
        Received = (string text) => o.Emit(new PeopleVisionReceived(a, text))
      });

      // The address factory runs on each connection attempt, so server info and the websocket URL
      // are fetched again after every reconnect.
      return cli.Loop(o, new WS.ISimple.Connection(async () =>
      {
        var act = o.Get<VisionSense.IControl>();
        var cli = act.Client(VisionSense(a));
        var info = await cli.ServerInfo(
          o,
          new Sense.ServerInfoQuery()
        );
        o.Emit(new PeopleVisionFound(string.Join(' ', info.Name, info.Version)));

        var u = await cli.WebSocket(o);
        // The path and port from the server reply are overwritten; only the host, scheme and query
        // it supplies survive unless WebSocket overrides them below.
        u.Path = "/report/entry-group";
        u.Port = a.ServerUrl.Port;

        // Existing query parameters are kept, and areaGroupId is added or replaced only when an
        // area group is set.
        var forwarded = HttpUtility.ParseQueryString(u.Query);
        if (!string.IsNullOrEmpty(a.AreaGroup))
        {
          forwarded["areaGroupId"] = a.AreaGroup;
        }

        u.Query = forwarded.ToString();

        if (a.WebSocket != default)
        {
          u.Scheme = a.WebSocket.Scheme;
          u.Host = a.WebSocket.Host;
          u.Port = a.WebSocket.Port;
        }

        return u;
      }));
    });
  }

  public void Close()
  {
    lock(this)
    {
      running?.Cancel();
      running = default;
    }
  }

  /// <summary>
  /// Reports are narrowed to the configured area group and summed field by field, then the sum
  /// feeds the sensor evaluation.
  /// </summary>
  static void Setup(IExpress app, Interaction.IControl act)
  {
    app.On<PeopleVisionReported>((_, e) =>
    {
      IEnumerable<Sense.EntryGroup> list = string.IsNullOrEmpty(e.Data.Conn.AreaGroup)
        ? e.Data.List
        : e.Data.List.Where((item) => item.AreaGroupId == e.Data.Conn.AreaGroup);

      // The zeroed seed is the accumulator; for two groups with In 3 and 5 the sum carries In 8,
      // and the other three counts add the same way.
      var sum = list.Aggregate(
        new Sense.EntryGroup
        {
          TotalMinusInOut = 0,
          TotalInOut = 0,
          Out = 0,
          In = 0
        },
        (a, b) =>
        {
          a.TotalMinusInOut += b.TotalMinusInOut;
          a.TotalInOut += b.TotalInOut;
          a.Out += b.Out;
          a.In += b.In;
          return a;
        }
      );

      // When no group matches, nothing is emitted, so an empty report never records zero counts.
      if (list.Any()) app
        .Next(e)
        .Emit(new PeopleVisionCounted(e.Data.Conn, sum));
    });

    app.On<PeopleVisionCounted>((_, e) =>
    {
      IEnumerable<Sensor.Value> val = Sensor
        .Value(e.Data.With, e.Time);

      act.Evaluate(app.Next(e), val);
    });
  }

  static void Setup
  (IExpress app, Config5.IElement<PeopleVision> conf)
  {
    app.On<DeviceTerminated>((_, e) =>
    {
      conf.Drop(app.Next(e));
    });

    app.On<ProgramScheduled>((_, e) =>
    {
      conf.Find(app.Next(e));
    });

    // A heartbeat without a peoplecapacity mode drops the stored config; otherwise the mode
    // replaces it, and the resulting ConfigUpdated starts or stops listening.
    app.On<HeartbeatReceived>((_, e) =>
    {
      IContext<HeartbeatReceived> ctx = app.Next(e);
      Mode? mod = e.Data.Reply.srps?.peoplecapacity;

      if (mod == default)
      {
        conf.Drop(ctx);
        return;
      }

      conf.Save(ctx, PeopleVision(mod));
    });

    app.On<ConfigUpdated<PeopleVision>>(async(_, e) =>
    {
      IContext<ConfigUpdated<PeopleVision>> ctx = app.Next(e);
      PeopleVision.IControl act = ctx.Get<PeopleVision.IControl>();

      // A null new value means the config was dropped, so the running loop is closed instead of
      // restarted.
      if (e.Data.Next == default(PeopleVision))
      {
        act.Close();
        return;
      }

      await act.Listen(ctx, e.Data.Next);
    });
  }

  static void Setup(IExpress app, Config5.IControl conf)
  {
    var crypto = app.Get<Crypto.ISymmetric>();
    Crypto.ISymmetric<Crypto.WIN64DPAPILM> algo =
      crypto.Symmetric(new Crypto.WIN64DPAPILM("PeopleVision"));

    Setup(app, conf.JSON<PeopleVision>("PeopleVision",
      new Config5.Hook<PeopleVision>(default(Func<IContext, PeopleVision>))
    {
      BeforeWrite = ((o, prop) => prop with
      {
        Password = string.IsNullOrEmpty(prop.Password)
          ? prop.Password
          : algo.Encrypt(prop.Password)
      }),

      AfterRead = ((o, prop) => prop with
      {
        Password = string.IsNullOrEmpty(prop.Password)
          ? prop.Password
          : algo.Decrypt(prop.Password)
      })
    }));
  }

  static void Setup(IExpress app, Command.IControl cmd)
  {
    cmd.Handle(DevCommand.DetectSRPs, async (o, req) =>
    {
      // Detection requests without a peoplecapacity section are left for other handlers.
      if (req.detect_srps?.peoplecapacity == default) return;

      await app.Get<SRP.IControl>()
        .Element(SRP.PeopleVision)
        .Detect(o, Detection(req.detect_srps.peoplecapacity));
    });

    app.On<PeopleVisionReceived>((_, e) =>
    {
      // Incoming text is tried first as a list of entry groups and then as a generic reply; text
      // matching neither is ignored, as is an empty entry-group list.
      if (GRPC.Into<Sense.EntryGroup>(e.Data.Content, GRPC.TYPE, out IEnumerable<Sense.EntryGroup> x))
      {
        if (!x.Any()) return;
        app.Next(e).Emit(new PeopleVisionReported(e.Data.Conn, x));
        return;
      }

      if (GRPC.Into<Sense.GenericReply>(e.Data.Content, GRPC.TYPE, out Sense.GenericReply r))
        app.Next(e).Emit(new PeopleVisionReplied(r.StatusCode, r.Message));
    });
  }

  static void Setup(IExpress app, SRP.IElement srp)
  {
    app.On<PeopleVisionConnecting>(async(_, e) =>
    {
      await srp.Report(app.Next(e), new Report(string.Empty)
      {
        status_id = State.Connecting,
        update_time = Format.RFC3339(e.Time)
      });
    });

    app.On<PeopleVisionConnected>(async (_, e) =>
    {
      await srp.Report(app.Next(e), new Report(string.Empty)
      {
        status_id = State.Connected,
        update_time = Format.RFC3339(e.Time)
      });
    });

    app.On<PeopleVisionUnreachable>(async (_, e) =>
    {
      await srp.Report(app.Next(e), new Report(string.Empty)
      {
        status_id = State.Failed,
        update_time = Format.RFC3339(e.Time),
        note = Status.Note(Status.ConnectException, "failed to connect to host")
      });
    });

    app.On<PeopleVisionReplied>(async(_, e) =>
    {
      // Only codes of 400 and above become failures; a 401 reply, for example, is reported as
      // Failed with its code and message.
      if (e.Data.Code < 400) return;
      await srp.Report(app.Next(e), new Report(string.Empty)
      {
        status_id = State.Failed,
        update_time = Format.RFC3339(e.Time),
        note = Status.Note(e.Data.Code, e.Data.Text)
      });
    });
  }

  public void Setup(IExpress app)
  {
    SRP.IControl srp = app.Get<SRP.IControl>();

    Setup(app, app.Get<Interaction.IControl>());
    Setup(app, srp.Element(SRP.PeopleVision));
    Setup(app, app.Get<Command.IControl>());
    Setup(app, app.Get<Config5.IControl>());
  }

  /// <summary>
  /// Flattens the camera sources into channels with nested areas and groups; null DetectAreas or
  /// Groups stay null rather than becoming empty.
  /// </summary>
  static IEnumerable<Channel> CameraChannel(Sense.SourceCameraReply prop) =>
    prop.Results.Select(source => new Channel
    {
      id = source.ObjectId,
      name = source.Name,

      areas = source.DetectAreas?.Select((area) => new ChArea
      {
        id = area.ObjectId,
        name = area.Name,
        type = area.Type,

        groups = area.Groups?.Select((group) => new ChGrp
        {
          id = group.ObjectId,
          name = group.Name,
          type = group.Type
        })
      })
    });

  static SRP.IElement.Detection Detection(Mode prop) => async(o, srp) =>
  {
    var reply = await o.Get<VisionSense.IControl>()
      .Client(VisionSense(PeopleVision(prop))).SourceCamera(o,
        new Sense.SourceCameraQuery());

    // Any success of the source-camera query is reported as a successful detection, timestamped
    // with the triggering event's time.
    return new Report(srp.Name)
    {
      detection_status_id = State.DetectionSuccessful,
      detection_update_time = Format.RFC3339(o.Event!.Time),
      detection_note = string.Empty,
      channels = CameraChannel(reply)
    };
  };

  static PeopleVision PeopleVision(Mode prop)
  {
    string http, ws;
    int ssoPort, defaultPort;
    string host;

    bool secure;

    // A missing secure flag counts as false, which selects http, ws and default port 6089; secure
    // selects https, wss and 4458.
    secure = prop.secure ?? default;
    http = secure ? "https" : "http";
    ws = secure ? "wss" : "ws";

    ssoPort = 60001;
    defaultPort = secure ? 4458 : 6089;

    // Only the host name is kept from the configured host, so any scheme or port written there is
    // dropped; an empty host means 127.0.0.1.
    host = string.IsNullOrEmpty(prop.host)
      ? "127.0.0.1"
      : new UriBuilder(prop.host).Uri.Host;

    return new PeopleVision(new UriBuilder(http, host,
      prop.port ?? defaultPort).Uri)
    {
      RetryDelay = TimeSpan.FromSeconds(60),

      WebSocket = new UriBuilder(ws, host, prop.ws_port ?? prop.port ?? defaultPort).Uri,
      ServerSSO = new UriBuilder(http, host, ssoPort).Uri,

      Username = prop.username,
      Password = prop.password,
      AreaGroup = prop.area_group_id
    };
  }

  /// <summary>
  /// Builds the VisionSense client settings from the link's server and SSO addresses and its login.
  /// </summary>
  static VisionSense VisionSense(PeopleVision prop) => new(prop.ServerUrl)
  {
    ServerSSO = prop.ServerSSO,
    Username = prop.Username,
    Password = prop.Password
  };
}
