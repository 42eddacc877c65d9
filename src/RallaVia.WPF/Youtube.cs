/*
 * Plays a YouTube video in a WebView drawn onto a view canvas. An embedded HTML page is read once
 * and cached. For each media item, the media URL becomes a JSON settings object, which is passed
 * to the page's play function as script. Events from the page cancel the event context, and error
 * types become status failures. A PlayControl marker on the WebView is set once navigation
 * completes, so later paints run the script at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Controls;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using Microsoft.Web.WebView2.Core;

namespace RallaVia.WPF
{

/// <summary>
/// Youtube player
/// </summary>
internal record Youtube
{

/// <summary>
/// Read on first use only; the value is null when the embedded resource is absent.
/// </summary>
public static Lazy<string> LazyHtml = new(()=>
{
  using var stream = Format.Stream(Assembly.GetExecutingAssembly(), "Component.Render.Draw.Youtube.html");
  if (stream is null) return null;
  return Format.String(stream);
});

public record DrawContext(V4.View View, IProgram.Skd.Playitem Play) : IDrawContext<IProgram.Skd.Media>
{
#region OPEN METHOD

/// <summary>
/// Fabric json-object for create html
/// </summary>
public JsonObject Connection(IContext o, IProgram.Skd.Media media)
{
  var urlinfo = new UriBuilder(media.content ?? string.Empty);
  var queries = HttpUtility.ParseQueryString(urlinfo.Query);
  var videoId = queries.Get("v") ?? Path.GetFileName(urlinfo.Path);
  var playlistId = queries.Get("list");
  var result = new JsonObject
  {
    {"video", videoId},
    {"evid", o.Event.Id.N},
    {"height", View.Data.height},
    {"width", View.Data.width},
    {"volume", View.Data.volume ?? 100},
    {"mute", Common.Mute(media)}
  };
  if (playlistId != null) {
    // When a playlist is given without an index, playback starts at "0".
    var index = queries.Get("index") ?? "0";
    result.Add("index", index);
    result.Add("list", playlistId);
    result.Add("listType", "playlist");
  }
  if (((IDictionary<string, object>)media.argument)?.TryGetValue("shuffle", out var shuffle) ?? false) {
    // The value is matched through ToString, so both a boolean true and the string "True" enable
    // shuffle.
    if (shuffle?.ToString()?.ToLower() == "true") {
      result.Add("shuffle", "1");
    }
  }
  // A play duration of -1 makes the player loop.
  if (Play.duration == -1) {
    result.Add("loop", 1);
  }
  return result;
}
#endregion

#region PAINT METHOD
/// <summary>
/// Draw the view base on the event context and 'media' information
/// </summary>
public Task Paint(IContext o, IProgram.Skd.Media media)
{
  var html = Youtube.LazyHtml.Value;
  var connection = Connection(o, media);
  var play = $"play({connection.ToJsonString()});";
  return View.Draw(o, canvas => {
    Func<WebView> lazy = () => new WebView(html);
    var view = Common.Prev(canvas, lazy);
    view.EventContext = o;
    // A page that has already loaded gets the play script directly; otherwise it waits for the
    // navigation handler below.
    if (view.PlayControl is PlayControl) {
      view.ExecuteScriptAsync(play);
    } else if (view.Source != null) {
      view.NavigateToString(html);
    }
    // Set on every paint, so each completed navigation marks the page ready and starts playback;
    // script failures cancel the context.
    view.NavigationSuccessful = new Action<object, CoreWebView2NavigationCompletedEventArgs>(async (a, e) => {
      try {
        view.PlayControl = new PlayControl();
        await view.ExecuteScriptAsync(play);
      } catch (Exception ex)  {
        o.Cancel(ex);
      }
    });

    view.EventReceived = (a, e) => {
      // End of stream finishes the event only when the duration is 0; event types not listed here
      // are ignored.
      if (Play.duration == 0 && e.Type == "StreamEnded") {
        o.Cancel();
      } else if (e.Type == "PlayerError") {
        o.Cancel(new OperationFailed(o, 500) {Detail = "Unexpect error during setup player"});
      } else if (e.Type == "VideoNotAllowed") {
        o.Cancel(new Forbidden(o, 403) {Detail = e.Type});
      } else if (e.Type == "VideoNotFound") {
        o.Cancel(new NotFound(o, 404) {Detail = e.Type});
      } else if (e.Type == "InvalidVideoId") {
        o.Cancel(new NotFound(o, 404) {Detail = e.Type});
      } 
      else if (e.Type == "StreamError") {
        o.Cancel(new OperationFailed(o, 500) {Detail = "Fail to play video"});
      } 
      else if (e.Type == "HTML5NotSupported") {
        o.Cancel(new NotAvailable(o, 409) {Detail = e.Type});
      }
    };
    Common.Draw(canvas, view);
  });
}
#endregion
}

private record PlayControl;
}
}
