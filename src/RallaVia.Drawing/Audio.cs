/*
 * Plays an item's media file through a WPF MediaElement drawn into a view. The item-based Paint
 * maps the item's duration and volume settings into a DataContext, and the other Paint wires media
 * events so that failures or media with no audio cancel the operation, while opening or ending
 * emits an event.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.Drawing;

internal record Audio {
public
	record DrawContext(View View):Render.IContent<Program.IContent> {
		/// <summary>
		/// A schema duration of -1 loops and 0 plays once; a volume level of 50 becomes 0.5.
		/// </summary>
		public Task Paint(IContext o,Program.IContent item) =>Paint(o,new DataContext(item.Media.File){
			PlayLoop=item.Schema.duration==-1,PlayOnce=item.Schema.duration==0,Position=item.Position??TimeSpan.Zero,Volume=item.Volume.Level/100d,Audio=View.AudioVolume(),Mute=item.Volume.Muted});
		public Task Paint(IContext o,DataContext datactx) =>View.Draw(o,dc => {
			MediaElement elem = new MediaElement() {
				Position=datactx.Position,
				Source=datactx.Source,
				Volume=datactx.Volume,
				IsMuted=datactx.Mute||datactx.Audio?.Muted==true
			};
			View.VolumeChanged(elem, volume => {
				elem.IsMuted=datactx.Mute||volume?.Muted==true;
			});
			elem.MediaFailed+=(a,e) => {
				// An existing file gets a one-second retry delay, and a missing file is reported
				// as not found.
				OperationFailed failure = File.Exists(datactx.Source.LocalPath) ?
					new HRESULT(o,e.ErrorException) {Retrydelay=TimeSpan.FromSeconds(1)}:
					new NotFound(o,404) {Detail="media not found"};
				o.Cancel(failure);
			};
			elem.MediaOpened+=(a,e) => {
				if(!elem.HasAudio) {
					o.Cancel(new OperationFailed(o,500,"OperationFailed") {Detail="media has no audio"});
					return;
				}
				o.Emit(new MediaOpened("WPF"));
			};
			elem.MediaEnded+=(a,e) => o.Emit(new MediaClosed());
			// When the end is reached, seeking to 1 ms restarts playback.
			if(datactx.PlayLoop) elem.MediaEnded+=(a,e) => elem.Position=TimeSpan.FromMilliseconds(1);
			else if(datactx.PlayOnce) elem.MediaEnded+=(a,e) => o.Cancel();
			Common.Draw(dc,elem);
		});
	}
public
	record DataContext(Uri Source){
		public TimeSpan Position=TimeSpan.Zero;
		public double Volume=1d;
		public bool Mute,PlayLoop,PlayOnce;
		public Program.Volume? Audio;
	}
}
