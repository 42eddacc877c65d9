using System.Net.Http;
using System.Linq;

namespace RallaVia.iCONNECT;

/// <summary>
/// Represents a query to retrieve playlist information from an API.
/// </summary>
public record ApiPlaylistQuery(Uri ServerUri);

/// <summary>
/// Represents the reply from an API playlist request.
/// </summary>
public record ApiPlaylistReply(IEnumerable<ApiPlaylistReplyItem> List);

/// <summary>
/// Represents an item in the API playlist reply.
/// </summary>
public record ApiPlaylistReplyItem {
  public string filePath { get; init; } = string.Empty;
  public double fileSize { get; init; }
  public string md5 { get; init; } = string.Empty;
  public string impression { get; init; } = string.Empty;
  public long playSeconds { get; init; }

  /// <summary>
  /// Initializes a new instance of the ApiPlaylistReplyItem class.
  /// </summary>
  public ApiPlaylistReplyItem() { }

  /// <summary>
  /// Copy constructor to create a new ApiPlaylistReplyItem from an existing one.
  /// </summary>
  /// <param name="prev">The previous ApiPlaylistReplyItem to copy from.</param>
  public ApiPlaylistReplyItem(ApiPlaylistReplyItem prev) {
    filePath = prev.filePath;
    fileSize = prev.fileSize;
    md5 = prev.md5;
    impression = prev.impression;
    playSeconds = prev.playSeconds;
  }
}

/// <summary>
/// The interface for performing remote operations related to the API playlist.
/// </summary>
public interface IRemote {
  Task<ApiPlaylistReply> ApiPlaylistWithFileSize(IContext o, ApiPlaylistQuery query);
  Task<ApiPlaylistReply> ApiPlaylist(IContext o, ApiPlaylistQuery query);
}

public record Remote: IRemote, IComponent {
  private static Advertise.IProvider.iCONNECT ComponentConfig(IContext o)
    => o.Cfg<Advertise.IProvider.iCONNECT>().Find(o);

  private static DeviceInformation DeviceInformation(IContext o)
    => o.Cfg<DeviceInformation>().Find(o);

  public async Task<ApiPlaylistReply> ApiPlaylistWithFileSize(IContext o, ApiPlaylistQuery query) {
    var plist = await ApiPlaylist(o, query);
    var fd = o.Service<HTTP.IFetch>();
    var L = new List<ApiPlaylistReplyItem>();
    foreach (var item in plist.List) {
      // One HEAD request per item, sent one after another, so the item's file is not downloaded to
      // learn its size.
      using var req = new HttpRequestMessage(HttpMethod.Head, item.filePath);
      using var res = await fd.Fetch(o, req);
      // A failed request or missing Content-Length keeps the server's fileSize; a reply of 1048576
      // bytes replaces it with 1048576.
      if (!res.IsSuccessStatusCode) L.Add(item);
      else L.Add(item with { fileSize = res.Content.Headers.ContentLength ?? item.fileSize });
    }
    return new(L);
  }

  public async Task<ApiPlaylistReply> ApiPlaylist(IContext o, ApiPlaylistQuery query) {
    var sys = DeviceInformation(o);
    var com = ComponentConfig(o);
    var fd = o.Service<HTTP.IFetch>();
    var bd = new UriBuilder(query.ServerUri) {
      Path = $"/api/Playlist/{com?.ClientId ?? sys.ClientId}",
    };
    using var q = new HttpRequestMessage {
      Method = HttpMethod.Get,
      RequestUri = bd.Uri,
    };
    using var r = await fd.Fetch(
      o: o,
      request: q
    );
    var b = await r.Content.ReadAsStringAsync(o.Cancellation());
    // Any non-success status throws with that status code, before the body is parsed.
    if (!r.IsSuccessStatusCode) throw new OperationFailed(o, (int)r.StatusCode, "OperationFailed", null) { Detail = "fail to retrieve playlist" };
    // A body of JSON null yields no list and is reported as invalid format with status 400.
    return JSON.Into<IEnumerable<ApiPlaylistReplyItem>>(b, JSON.TEXT)
      is not { } L ? throw new InvalidFormat(o, 400, null) { Detail = "fail to parse body as json" }
      : new ApiPlaylistReply(L);
  }

  public void Setup(IExpress o) { }
}
