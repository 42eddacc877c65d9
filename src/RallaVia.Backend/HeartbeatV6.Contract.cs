/*
 * Keeps one cached ApiV3EdgeDevQuery and, for each device event, merges the event's fields into a
 * copy of it, stores that copy and sends it to the backend. Each Reply overload updates one part
 * of the query: playing state, progress, status, monitor, license or the full device inventory.
 * Fetch emits HeartbeatSending, awaits IBackend4.Fetch and emits HeartbeatReceived. Setup wires
 * events to these overloads and turns reply status ids into device lifecycle events, which in turn
 * rewrite the cached status_id. Setup also seeds the cache, replacing whatever it held.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RallaVia.Backend;

using static IBackend4;
using static Exception;
using static Format;
using static IBackend;
using static IContext;

internal partial record HeartbeatV6: IComponent {
  /// <summary>
  /// Holds the last merged query; the Reply overloads start from it, or from an empty query when it
  /// is null, so a field set by one event is carried into later heartbeats.
  /// </summary>
  readonly Atomic<ApiV3EdgeDevQuery> Cache = new(null);
  /// <summary>
  /// Trial products are reported as Pro with the APP issuer; other products keep their own name and
  /// issuer, and fall back to ADV when the issuer is null. ValidToTime is null when ValidEnd is
  /// missing.
  /// </summary>
  private static ApiV3EdgeDevEdgeLicenseProperties Build(License.IElement cert, string errmsg) {
    ApiV3EdgeDevEdgeLicenseProperties o = new();
    o = o with {
      ValidToTime = cert.Content.ValidEnd?.ToString("yyyy/MM/dd"),
      Product = cert.Content.ProductName switch {
        License.Field.Product.Trial => License.Field.Product.Pro.Value, _ => cert.Content.ProductName
      }, Type = cert.Content.ProductType, ErrMsg = errmsg, Issuer = cert.Content.ProductName switch {
        License.Field.Product.Trial => License.Field.Issuer.APP.Value,
        _ => cert.Content.Issuer ?? License.Field.Issuer.ADV.Value
      }
    };
    return o;
  }
  /// <summary>
  /// Reply codes 61, 70 and 1070 are the same codes that Setup turns into DeviceTerminated, and
  /// srps and conf are dropped for them.
  /// </summary>
  private static ApiV3EdgeDevReply Build(ApiV3EdgeDevReply reply) => reply.status_id switch {
    61
      or 70
      or 1070 => reply with {srps=null,conf=null},
    _ => reply
  };
  private static Task Fetch(IContext o, ApiV3EdgeDevQuery query) => o.Then(async () => {
    // A non-null query with no status_id is not sent, which is the state after DeviceTerminated
    // clears it; a null query from Query still goes through.
    if (query is not null and { status_id: null }) return;
    o.Emit(new HeartbeatSending(query));
    var a = await o.Get<IBackend4>().Fetch(o, query);
    // Only replies that carry an id are announced.
    if (a.id.HasValue)
      o.Emit(new HeartbeatReceived(Build(a)));
  });
  public Task Reply(IContext o, ApiV3EdgeDevCurrentPlaying a) {
    var ct = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {playing_status=a};
    Cache.Set(ct);
    return Fetch(o, ct);
  }
  /// <summary>
  /// skd_status_id is 40 while something plays and 20 when idle; virtual playback is reported like
  /// idle, with every id null. For example, an Asset schedule element playing an Advertising item
  /// gives prog3_id as the asset id and prog2_id as the ad id.
  /// </summary>
  public Task Reply(IContext o, Program.IControl a) {
    var sk = a.Schedule?.Elem;
    var pg = a.Playing;
    var idle = pg is null;
    var isVirtual = pg?.Virtual is true;
    return Reply(o, isVirtual switch {
      false => new ApiV3EdgeDevCurrentPlaying {
        skd_status_id = idle switch { false => 40, true => 20},
        skd_id = a.Schedule?.Schema.source_skd_id,
        prog1_id = idle switch { false => a.Current?.Schema.id, true => null },
        prog3_id = idle switch {
          false => sk switch { { Type: Program.Type.Asset } => sk?.Schema.id, _ => null},
          true => null
        },
        prog2_id = idle switch {
          false => sk switch {
            null => null,
            { Type: Program.Type.Advertising } => sk?.Schema.id,
            { Type: Program.Type.Asset } => pg switch {
              { Type: Program.Type.Advertising } => pg?.Schema.id, _ => null
            }, _ => null
          }, true => null
        }
      },
      true => new ApiV3EdgeDevCurrentPlaying {
        skd_status_id = 20, skd_id = null, prog1_id = null, prog2_id = null, prog3_id = null
      }
    });
  }
  public Task Reply(IContext o, Heartbeat.Progress a) {
    var r = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      sub_status_id = (int)a
    };
    Cache.Set(r);
    return Fetch(o, r);
  }
  /// <summary>
  /// Storage is refreshed here too: 500 total with 120 free reports 380 used.
  /// </summary>
  public Task Reply(IContext o, Heartbeat.Status a) {
    var usage = o.Get<IRepo.Media>().Usage();
    var r = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      storage_usage = usage.TotalSize - usage.AvailableFreeSpace,
      storage_total = usage.TotalSize,
      status_id = (int)a
    };
    Cache.Set(r);
    return Fetch(o, r);
  }
  /// <summary>
  /// Replaces the whole monitor list with the single code 22.
  /// </summary>
  public Task Reply(IContext o, MonitorOff a) {
    var r = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      monitor_status_id_list = new int[]{22}
    };
    Cache.Set(r);
    return Fetch(o, r);
  }
  /// <summary>
  /// Replaces the whole monitor list with the single code 21.
  /// </summary>
  public Task Reply(IContext o, MonitorOn a) {
    var r = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      monitor_status_id_list = new int[]{21}
    };
    Cache.Set(r);
    return Fetch(o, r);
  }
  public Task Reply(IContext o, ApiV3EdgeDevEdgeLicense a) {
    var r = (Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      edge_lic=a
    };
    Cache.Set(r);
    return Fetch(o, r);
  }
  /// <summary>
  /// Trial certificates give license status 1, all others 20.
  /// </summary>
  public Task Reply(IContext o, LicenseActivated a) => Reply(o, new ApiV3EdgeDevEdgeLicense {
    props = Build(a.Cert, null), status_id = a.Cert.Content.Trial ? 1 : 20
  });
  /// <summary>
  /// An empty or null Crack gives status 60; otherwise 23, and Crack becomes the ErrMsg.
  /// </summary>
  public Task Reply(IContext o, LicenseExpired a) => Reply(o, new ApiV3EdgeDevEdgeLicense {
    props = Build(a.Cert, a.Crack), status_id = string.IsNullOrEmpty(a.Crack)
      ? 60 : 23
  });
  /// <summary>
  /// Builds the full inventory heartbeat on top of the cache; status_id keeps its cached value or
  /// falls back to 21, so this path sends even after DeviceTerminated has cleared it.
  /// </summary>
  public Task Reply(IContext o) {
    var ent = o.Get<Software.IControl>();
    var v = o.Get<Variable.ICache>();
    var sv = o.Get<Device.IDesktop>();
    var usage = o.Get<IRepo.Media>().Usage();
    var cv = sv.Query(Device.CurrentVersion);
    var bb = sv.Query(Device.BaseBoard);
    var bios = sv.Query(Device.BIOS);
    var cpu = sv.Query(Device.CPU);
    var com = sv.Query(Device.ComputerSystem);
    var os = sv.Query(Device.OperatingSystem);
    // The match on "virtual" ignores case, and the filtered adapters feed both mac_list and
    // ip_list.
    var nic = sv.NIC().Where(nic => !nic.Description.ToLower().Contains("virtual"));
    var ct = Cache.Get() ?? new ApiV3EdgeDevQuery();
    var q = ct with {
      status_id = ct.status_id ?? 21,
      os_time_offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalHours,
      storage_usage = usage.TotalSize - usage.AvailableFreeSpace,
      storage_total = usage.TotalSize,
      app_name = v.Get(Variable.RALLAVIA_PROJECTNAME),
      app_version_code = v.Get(Variable.RALLAVIA_VERSIONCODE) switch { { } s => Int32(s), null => null } ?? 0,
      app_version_name = v.Get(Variable.RALLAVIA_VERSIONNAME),
      app_flavor = v.Get(Variable.RALLAVIA_APPFLAVOR),
      app_update_time = v.Get(Variable.RALLAVIA_LASTMODIFIED),
      app_extension = new { list = ent.Search(o).Select(sw =>
        new { sw.Name, Version = (object)sw.Version, Type = (object)sw.Type, sw.Code }) },
      boot_time = os.Get(Device.LastBootUpTime),
      os = os.Get("Caption"),
      os_build = cv.Get("DisplayVersion"),
      board = bb.Get("Product"),
      bios = bios.Get("Version"),
      memory_total = com.Get("TotalPhysicalMemory") switch { { } s => UInt64(s), null => null },
      cpu_list = new[]{cpu.Get("Name") ?? string.Empty},
      mac_list = nic.Select(item => TEXT(item.GetPhysicalAddress(), string.Empty)),
      ip_list = nic.SelectMany(item => {
        var p = item.GetIPProperties();
        var ipv4 = p.UnicastAddresses.FirstOrDefault(s => s.Address.AddressFamily == AddressFamily.InterNetwork);
        var ipv6 = p.UnicastAddresses.FirstOrDefault(t => t.Address.AddressFamily == AddressFamily.InterNetworkV6);
        // Each adapter adds exactly two entries, its first IPv4 and then its first IPv6, with an
        // empty string when one is missing. ip_list therefore has twice as many entries as
        // mac_list.
        return new[] {ipv4?.Address.ToString() ?? string.Empty, ipv6?.Address.ToString() ?? string.Empty};
      })
    };
    return Fetch(o, q);
  }
  /// <summary>
  /// Sends a null query, which Fetch does not filter out.
  /// </summary>
  public Task Query(IContext o) => Fetch(o, default);
  public void Setup(IExpress app) {
    app.On<HeartbeatReceived>((_, e) => {
      var o = app.Context(e);
      // Other status codes raise no event.
      switch (e.Data.Reply.status_id) {
        case 61: o.Emit(new DeviceTerminated("recv terminated from server reply"){Deleted=false}); break;
        case 70 or 1070: o.Emit(new DeviceTerminated("recv deleted from server reply"){Deleted=true}); break;
        case 20: o.Emit(new DeviceActivated()); break;
        case 21: o.Emit(new DeviceOnlined()); break;
      }
    });
    // A null status_id makes Fetch drop every later heartbeat built from the cache until
    // DeviceOnlined sets 21 again.
    app.On<DeviceTerminated>((_, e) => Cache.Set((Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      status_id = null
    }));
    app.On<DeviceOnlined>((_, e) => Cache.Set((Cache.Get() ?? new ApiV3EdgeDevQuery()) with {
      status_id=21
    }));
    app.On<MQTTConnected>(async (_, e) => await Reply(app.Context(e)));
    app.On<DeviceActivated>(async (_, e) => await Reply(app.Context(e)));
    app.On<DeviceRebooting>(async (_, e) => await Reply(app.Context(e), Heartbeat.Progress.ForcePowerReboot));
    app.On<DownloadCleaned>(async (_, e) => await Reply(app.Context(e), Heartbeat.Status.Cleaned));
    app.On<MonitorOff>(async (_, e) => await Reply(app.Context(e), e.Data));
    app.On<MonitorOn>(async (_, e) => await Reply(app.Context(e), e.Data));
    app.On<LicenseActivated>(async (_, e) => await Reply(app.Context(e), e.Data));
    app.On<LicenseExpired>(async (_, e) => await Reply(app.Context(e), e.Data));
    // Starts with license status 70 and no props; a LicenseActivated or LicenseExpired event
    // replaces it.
    Cache.Set(new ApiV3EdgeDevQuery{edge_lic=new ApiV3EdgeDevEdgeLicense{
      status_id = 70, props = null
    }});// initialize
  }
}
