/*
 * Checks the registry for an installed K-Lite codec pack and plays a program item's media in a WPF
 * MediaElement. The first Paint reduces an item to a DataContext of playback settings. The second
 * builds the element inside View.Draw, links its volume, failure, open and end events to the
 * context, and draws it in a Border backed by the thumbnail.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Win32;

using WPFMedia = System.Windows.Media;

using RallaVia.Program;
using PROGRAM = RallaVia.IProgram.Skd.Program;
using Proc = System.Diagnostics.Process;
using DateTime = System.DateTime;
using MediaElement = System.Windows.Controls.MediaElement;
using System.Windows;
using System.Threading.Tasks;

using static RallaVia.IProgram.Skd;

namespace RallaVia.Drawing;

internal record KLite : Software {
  public static readonly IContext.LazyLoad<KLite> Lib = new(Load);
  public KLite() : base(PKG.KLite) {}
  static public KLite Load(IContext o) {
    using var regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\KLCodecPack");
    var version = regkey?.GetValue("version");
    var type = regkey?.GetValue("type");
    // Only installdir decides availability: a missing key or value throws a 404, while absent
    // version or type values stay null.
    if(regkey?.GetValue("installdir") is null)
      throw new NotAvailable(o, 404, null) { Detail = "there is no K-Lite" };

    KLite lib = new(){ Version = version, Type = type };
    o.Emit(new SoftwareFound(lib));
    return lib;
  } // Load()

  public record DrawContext(View View) : Render.IContent<Program.IContent>{
    /// <summary>
    /// Level is a percentage, so 75 gives 0.75; a duration of -1 loops and 0 plays once. The
    /// thumbnail is used only when both the bitmap and the brush succeed.
    /// </summary>
    public Task Paint(IContext o, Program.IContent item) {
      // Prepare
      DataContext datactx = new(item.Media.File){
        Position = item.Position ?? TimeSpan.Zero,
        Stretch = WPF.Value(item.Stretch),
        Volume  = (double)item.Volume.Level / 100,
        Audio   = View.AudioVolume(),
        Mute    = item.Volume.Muted,
        PlayLoop= item.Schema.duration == -1,
        PlayOnce= item.Schema.duration ==  0,
        Background = item.Media.Thumb 
          is {} img && WPF.Bitmap(img, o, View.Block.Size) is {} bmp
                    && WPF.Brush(bmp, item) is {} brush 
                     ? brush : WPFMedia.Brushes.Transparent
      };
      // Draw
      return Paint(o, datactx);
    } // Paint

    /// <summary>
    /// A new element and handler set is built on each call, and it starts muted if either the item
    /// or the view audio is muted.
    /// </summary>
    public Task Paint(IContext o, DataContext datactx)
      => View.Draw(o, dc => {
           // MediaElement
           MediaElement elem = new(){
             Position = datactx.Position,       // Current position
             Stretch  = datactx.Stretch,        // Stretch property
             Source   = datactx.Source,         // Media URI
             Volume   = datactx.Volume,         // Volume level
             IsMuted  = datactx.Mute || datactx.Audio is {Muted: true},
           };
           // Volume changes
           View.VolumeChanged(elem, volume => {
             // Both sources are checked again so an unmuted view cannot unmute an item that is
             // muted itself.
             elem.IsMuted = datactx.Mute || (volume?.Muted ?? false);
           });
           // Event handlers
           elem.MediaFailed += (a, e) => {
             // An existing local file means a playback error, retried after one second; a missing
             // file is reported as not found.
             OperationFailed failure = File.Exists(datactx.Source.LocalPath)
               ? new HRESULT(o, e.ErrorException){
                   Retrydelay = TimeSpan.FromSeconds(1)
                 }
               : new NotFound(o, 404, null){ Detail = "media not found" };
             o.Cancel(failure);
           };
           elem.MediaOpened += (a, e) => {
             // Audio-only media cancels with a 500 failure instead of reporting MediaOpened.
             if(!elem.HasVideo)
               o.Cancel(new OperationFailed(o, 500, "OperationFailed", null){
                 Detail = "media has no video"
               });
             else o.Emit(new MediaOpened("WPF"));
           };
           elem.MediaEnded += (a, e) => o.Emit(new MediaClosed());
           // This handler is added after the MediaClosed one, so each end is reported before
           // looping restarts at 1 ms or play-once cancels.
           if(datactx.PlayLoop) elem.MediaEnded += (a, e) => elem.Position = TimeSpan.FromMilliseconds(1);
           else if(datactx.PlayOnce) elem.MediaEnded += (a, e) => o.Cancel();

           // Draw
           Common.Draw(dc, new System.Windows.Controls.Border {
             Child       = elem, // child
             Background  = datactx.Background, // background
           });
      });
  } // record DrawContext

  /// <summary>
  /// The defaults give full volume, unmuted, Fill stretch, a transparent background and neither
  /// looping nor cancelling on end.
  /// </summary>
  public record DataContext(Uri Source) {
    public TimeSpan     Position  = TimeSpan.Zero;
    public WPFMedia.Stretch  Stretch   = WPFMedia.Stretch.Fill;
    public WPFMedia.Brush Background= WPFMedia.Brushes.Transparent;
    public double       Volume    = 1;
    public bool         Mute      = false;
    public bool         PlayLoop  = false;
    public bool         PlayOnce  = false;
    public Program.Volume Audio   = null;
  } // record DataContext
} // record KLite
