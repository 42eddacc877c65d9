/*
 * Plays iCONNECT advertisements as video. A shared Advertise record hands out the engine context,
 * and the player picks the next ad. The ad file then plays in a MediaElement. A missing ad or a
 * missing cache cancels with NotReady, and a null play file retries. When the media ends,
 * completion is reported and the stream is closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IProgram;
using IProgram.Skd;
using Vanara.PInvoke;
using V4;

namespace RallaVia.WPF;

// iCONNECT
record iCONNECT {
// iCONNECT 廣告繪製上下文
public record DrawContext(View View, Playitem Play) : IDrawContext<Media> {
 public async Task Paint(IContext o, Media _) {
  var core = View.Layer.Render.iCONNECT.Play(o); // 呼叫 iCONNECT 廣告引擎輪詢廣告
  var media = await o.Service<RallaVia.Advertise.IPlayer<RallaVia.Advertise.IProvider.iCONNECT>>()
   .Next(core, Play); // 要求下一則廣告 (可能要播出的廣告)
  if (media == null)
   o.Cancel(new NotReady(o, 102) { Detail = "no item to play" }); // 無廣告可播
  else {
   if (await media.Fetch(core) == null)
    o.Cancel(new NotReady(o, 102) { Detail = "advertise downloading" }); // 無廣告緩存
   else {
    var file = await media.Play(core);
    if (file == null)
     await Paint(o, _); // 重試下一個節目
    else {
     // 按指定方式拉伸
     var URI = new Uri(file.FullName);
     var stretch = Play.stretch == 2 ? System.Windows.Media.Stretch.Uniform
      : System.Windows.Media.Stretch.Fill;
     // 以繪製媒體
     await View.Draw(o, canvas => {
      var view =
       new System.Windows.Controls.MediaElement() { Source = URI, Stretch = stretch, };
      view.MediaFailed += (h, e) => { // 播放失敗
       var HR = HRESULT.FromException(e.ErrorException);
       o.Cancel(new OperationFailed(o, 500, "OperationFailed") { Detail = HR.ToString() });
      };
      view.MediaOpened += (h, e) => o.Emit(new StreamOpened("WPF")); // 成功播放
      // Two MediaEnded handlers run in subscription order. This one queues media.End through Then
      // unless the context is already cancelled, and the next one then cancels the context.
      view.MediaEnded += (_, e) => {
       if (!o.Cancelled()) _ = o.Then(() => media.End(core)); // 播畢 (異步避免競爭)
      };
      view.MediaEnded +=
       (_, e) => {
        o.Emit(new StreamClosed());
        o.Cancel();
       };
      Common.Draw(canvas, view); // 繪製畫面
     });
    }
   }
  }
 }
}
// 廣告引擎
public record Advertise {
  // 正在播放的廣告引擎請求
  public IContext Running = null;
  // 啟動廣告引擎
  public IContext Play(IContext o) {
   lock(this) {
    var cancel = new CancellationTokenSource();
    // Only the first caller's context is kept; later calls return that same Running context until
    // Stop clears it.
    if (Running == null) Running = o.Next(cancel);
    return Running;
   }
  }
  // 關閉廣告引擎
  public void Stop() {
   lock(this) {
    if (Running != null) {
     Running.Cancel(); // 取消請求
     Running = null;
    }
   }
  }
}
}
