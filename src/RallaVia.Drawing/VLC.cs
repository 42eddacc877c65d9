/*
 * Finds the VLC installation in the registry, sets up LibVLC once through a lazy loader, and plays
 * a content item's media inside a WPF drawing container. The first DrawContext.Paint turns the
 * item into a DataContext, and the second builds a MediaPlayer from it. That MediaPlayer reports
 * to the context through emits and cancellation. Its VideoView is inserted hidden at the front of
 * the container and only shows once playback time first advances, at which point older children
 * are removed. Each player is disposed when its view unloads.
 */
#nullable enable
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Win32;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace RallaVia.Drawing {
    using Media = LibVLCSharp.Shared.Media;
    record VLC(LibVLC LibVLC): Software(Software.PKG.VLC) {
        public static readonly IContext.LazyLoad<VLC> Lib =new(Load);
        public static VLC Load(IContext o) {
            // If the key or its InstallDir value is missing, path stays null and loading fails
            // with NotAvailable 404.
            using var reg=Registry.LocalMachine.OpenSubKey("SOFTWARE\\VideoLAN\\VLC");
            var path=reg?.GetValue("InstallDir");
            if (path==null)
                throw new NotAvailable(o,404,null){
                    Detail="there is no VideoLAN",
                };
            // Points LibVLCSharp at the installed native libraries before any LibVLC instance is
            // created.
            Core.Initialize(path as string);
            // Options are split on spaces, so "--no-audio --verbose=0" becomes two arguments; an
            // unset variable gives none.
            var libVLC=new LibVLC(o.Get(Variable.RALLAVIA_LIBVLCOPTIONS)?.Split(' ').ToArray()??Array.Empty<string>());
            if (o.Get(Variable.RALLAVIA_LIBVLCLOGEVENT) is {} logEvent && Format.Bool(logEvent)) {                
                // Falls back to Error when the variable is unset or parses to null.
                var level=(o.Get(Variable.RALLAVIA_LIBVLCLOGLEVEL) is {} logLevel?Format.Enum<LogLevel>(logLevel):null)??LogLevel.Error;
                libVLC.Log+=(_,e) => {
                    // With the Error default, warnings and lower-level messages are dropped.
                    if (e.Level<level) return;
                    o.Emit<RenderNotified>(new(e.Message));
                };
            }
            var lib=new VLC(libVLC){
                Arch=Software.Kind.X64.Key,
                Version=libVLC.Version
            };
            o.Emit<SoftwareFound>(new SoftwareFound(lib));
            return lib;
        }
        public Media Open(Uri uri) {
            return new Media(LibVLC,uri.ToString(),FromType.FromLocation);
        }
        public MediaPlayer Play(Uri uri) {
            // The player holds its own reference to the media, so this one is released here.
            using var media=Open(uri);
            return new MediaPlayer(media){
                EnableHardwareDecoding=true,
                EnableMouseInput=false,
                EnableKeyInput=false
            };
        }
        public record DrawContext(View View): Render.IContent<Program.IContent> {
            public Task Paint(IContext o,Program.IContent item) {
                // The item's own Uri wins; otherwise the schema content is parsed as an absolute
                // URL, and if neither yields one the next line throws.
                var uri=item.Media.Uri?? (item.Media.Schema.content is {} content? Format.Url(
                    content,
                    UriKind.Absolute
                ):null);
                if (uri==null) throw new ArgumentException(item.Media.Schema.content??"empty url to play");
                var data=new DataContext(uri){
                    Mute=item.Volume.Muted,
                    Volume=item.Volume.Level,
                    Audio=this.View.AudioVolume(),
                    Position=item.Position??TimeSpan.Zero,
                    AspectRatio=item.Stretch==Render.Stretch.Fill?
                        $"{this.View.Block.Schema.width}:{this.View.Block.Schema.height}":null,
                };
                // A thumbnail brush replaces the transparent default only when both the URL and
                // its bitmap are present.
                data.Background =(item.Media.Thumb is {} url
                                 && WPF.Bitmap(url,o,this.View.Block.Size) is { } bitmap
                                 ? WPF.Brush(bitmap,item) : null)
                                ?? data.Background;
                // Duration -1 loops and 0 cancels at the end; any other value sets neither flag,
                // so playback just stops.
                if (item.Schema.duration==-1)
                    data.PlayLoop=true;
                else data.PlayOnce=item.Schema.duration==0;
                return Paint(o,data);
            }
            public Task Paint(IContext o,DataContext datactx) {
                var lib=Lib.Load(o);
                var player=lib.Play(datactx.Source);
                player.AspectRatio=datactx.AspectRatio;
                player.Volume=datactx.Volume;
                player.Mute  =
                    datactx.Mute||
                    datactx.Audio?.Muted is true;
                // Seeking before playback starts has no effect, so the position is sought once the
                // first play has begun; a looped replay starts from the beginning.
                void seek(object? _,EventArgs e) {
                    // Unsubscribing first makes the seek run for the first Playing event only.
                    player.Playing-=seek;
                    o.Then(() => player.SeekTo(datactx.Position));
                }
                if (datactx.Position>TimeSpan.Zero)
                    player.Playing+=seek;
                // Any player error cancels the context with a 500 failure carrying a five second
                // retry delay.
                player.EncounteredError+=(_,e) => {
                    o.Cancel(new OperationFailed(o,500,"OperationFailed",null){
                        Detail=e.ToString()??e.GetType().Name,
                        Retrydelay=TimeSpan.FromSeconds(5),
                    });
                };
                player.Playing+=(_,e) => {
                    o.Emit<MediaOpened>(new("VLC"){FPS=player.Fps});
                };
                player.EndReached+=(_,e) => {
                    o.Emit<MediaClosed>(new());
                };
                if (datactx.PlayLoop)
                    player.EndReached+=(_,e) => o.Then(() => {
                        if (o.Cancelled()) return;
                        // Each read of player.Media holds a reference of its own, released here.
                        using var media=player.Media;
                        if (media is null) return;
                        if (!player.Play(media))
                            o.Cancel(new OperationFailed(o,500,"OperationFailed",null){
                                Detail="failed to play media in VLC",
                            });
                    });
                else if (datactx.PlayOnce)
                    player.EndReached+=(_,e) => o.Cancel();
                return View.Draw(o,dc => {
                    var elem=new VideoView {
                        Background=Brushes.Transparent,
                        MediaPlayer=player,
                    };
                    void updMute(Program.Volume? volume) {
                        // The item's own mute always wins; otherwise the view's volume decides.
                        player.Mute=datactx.Mute||volume?.Muted is true;
                    }
                    View.VolumeChanged(elem,updMute);
                    // The player lives exactly as long as its element, so unloading the view
                    // releases both.
                    elem.Unloaded+=(_,_) => {
                        player.Dispose();
                        elem.Dispose();
                    };
                    elem.Loaded+=(_,_) => {
                        // Playback starts only once the element is loaded, and not at all if the
                        // context was already cancelled.
                        if (o.Cancelled()) return;
                        if (!player.Play()) o.Cancel(new OperationFailed(o,500,"OperationFailed",null){
                            Detail="failed to play media in VLC",                                                
                        });
                    };
                    var view=new Border {
                        Child=elem,
                        Background=datactx.Background,
                        Visibility=Visibility.Hidden
                    };
                    // Stream media are shown immediately instead of waiting for a time change.
                    using (var media=player.Media)
                        if (media?.Type is MediaType.Stream)
                            view.Visibility=Visibility.Visible;
                    //hide the black rectangle (if any) when media is shown
                    void onOpen(object? _,MediaPlayerTimeChangedEventArgs args) {
                        // Runs once; LibVLC raises events on its own threads, so the visibility
                        // change is marshalled to the view's dispatcher.
                        player.TimeChanged-=onOpen;
                        _=view.Dispatcher.BeginInvoke(() => 
                            view.Visibility=Visibility.Visible
                        );
                    }
                    player.TimeChanged+=onOpen;
                    // The view takes the full size of the drawing container.
                    view.Height=dc.Height;
                    view.Width =dc.Width;
                    System.Windows.Controls.Panel.SetZIndex(view,1);
                    // Older contents are removed only once this view is visible, so the previous
                    // item stays on screen until the first frame. Everything after this view goes
                    // (a newer item may have been inserted before it meanwhile), and the z-index
                    // drops back to 0.
                    view.IsVisibleChanged+=(_,e) => { //clear older contents
                        if (!view.IsVisible) return;
                        var at=dc.Children.IndexOf(view);
                        // New views go in at index 0, so older ones follow it: with [new, A, B],
                        // at is 0 and two items are removed.
                        dc.Children.RemoveRange(at+1,dc.Children.Count-at-1);
                        System.Windows.Controls.Panel.SetZIndex(view,0);
                    };
                    dc.Children.Insert(0,view);
                });            
            }
        }
        /// <summary>
        /// Defaults mean full volume, no seek, transparent background and neither loop nor
        /// single-play handling.
        /// </summary>
        public record DataContext(Uri Source) {
            public TimeSpan Position=TimeSpan.Zero;
            public string? AspectRatio;
            public System.Windows.Media.Brush? Background=Brushes.Transparent;
            public int Volume=100;
            public bool Mute;
            public bool PlayLoop;
            public bool PlayOnce;
            public Program.Volume? Audio;
        }
    }
}
