/*
 * Draws HTML media in a WebView, either by repository URL or from a local template whose
 * placeholders are filled from the organization config. Paint(o, media) chooses between them. The
 * template path runs every Format over the text in list order and shows the result. After the
 * first navigation completes, it waits for one location change, then rebuilds and reloads the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace RallaVia.Drawing;

// 天氣網頁
record HTML {
// 天氣網頁 繪製上下文
public record DrawContext(View View, Program.IContent Play)
 : Render.IContent<Program.IMedia> {
 public Task Paint(IContext o, Program.IMedia media, IRepo.Media repo) {
  return Paint(o, WebView.Url(repo.Find(o, media.Schema).Info));
 }
 public Task Paint(IContext o, Program.IMedia media) {
  // A null argument map also yields a non-true result, so it takes the URL path just as a missing
  // key does.
  if (media.Schema.argument?.ContainsKey("WEATHER_ADDR_KEY") != true)
  return Paint(o, media, o.Get<IRepo.Media>());
  var template = media.Uri == null ? null : Common.TextRead(media.Uri.LocalPath);
  if (template == null) throw new NotFound(o, 404) { Detail = "HTML not found" };
  // A template without the address placeholder falls back to the repository URL instead of being
  // rendered as text.
  if (!template.Contains("$WEATHER_ADDRESS$")) return Paint(o, media, o.Get<IRepo.Media>());
  // 替換文本
  var formats = new List<Format> {
   (o, html) => {
    var config =
     o.Service<IConfig4<IBackend4.ApiV3EdgeDevOrganization>>().Find(o);
    return html          //
     .Replace("$WEATHER_ADDRESS$", config?.weather_address) //
     .Replace("$ORG_NAME$", config?.name) //
     .Replace("$LATITUDE$", config?.latitude.ToString()) //
     .Replace("$LONGITUDE$", config?.longitude.ToString());
   }
  };
  return Paint(o, template, formats);
 }
 // 以網址顯示於 WebView
 public Task Paint(IContext o, Uri url) => View.Draw(o, canvas => {
  // 網頁容器
  var view = new WebView(url) { EventContext = o, };
  Common.Draw(canvas, view);
 });
 // 替換文本並顯示於 WebView
 public Task Paint(IContext o, string template, IEnumerable<Format> list) {
  // Each Format gets the previous Format's output, so later formats see earlier replacements.
  var prev = list.Aggregate(template, (html, format) => format(o, html));
  return View.Draw(o, canvas => {
   var view = new WebView(prev) { EventContext = o, };
   view.NavigationCompleted += (a, e) => {
    // 等候組織配置更新
    View.Current.LocationChanged.Once(e => {
     if (o.Cancelled()) return;
     var next = list.Aggregate(template, (html, format) => format(o, html));
     view.Dispatcher.Invoke(() => view.NavigateToString(next));
    });
   };
   Common.Draw(canvas, view);
  });
 }
// 文本格式化
public delegate string Format(IContext o, string html);
}
}
