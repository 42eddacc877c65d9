/*
 * Shows a still or animated image. The bitmap is built once through the layer cache and stretched
 * by the play item's setting. A load failure cancels the context with OperationFailed.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AnimatedImage.Wpf;
using IProgram;
using IProgram.Skd;
using RallaVia.Advertise;
using Vanara.PInvoke;
using V4;
using Stretch = System.Windows.Media.Stretch;
using Media = IProgram.Skd.Media;
using static Vanara.PInvoke.HRESULT;

namespace RallaVia.WPF;

// 影像
record Image {
// 影像繪製上下文
 public record DrawContext(View View, Playitem Play)
  : IDrawContext<Media> {
 public Task Paint(IContext o, Media media) {
  // 從緩存載入影像
  var bitmap = View.Layer.Bitmap(media,
   () => Common.Bitmap(media, o, View.Data)?.Frozen());
  // Only the value 2 keeps the aspect ratio; any other value, including 0, fills the area.
  var stretch = Play.stretch switch {
   2 => Stretch.Uniform,
   _ => Stretch.Fill
  };
  // 顯示影像
  return View.Draw(o, canvas => {
   var e = new System.Windows.Controls.Image {
    Source = bitmap,
    Stretch = stretch
   };
   e.ImageFailed += (_, e) => o.Cancel(new OperationFailed(o, 500, "OperationFailed",
    e.ErrorException)); // 媒體錯誤
   if (bitmap != null) ImageBehavior.SetAnimatedSource(e, bitmap);
   Common.Draw(canvas, e, Play);
  });
 }
}
}
