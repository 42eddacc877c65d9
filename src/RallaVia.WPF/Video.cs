/*
 * Chooses a video renderer for a play item and delegates painting to it; the item's player setting
 * wins, otherwise the device's configured player is used.
 */
using System.Threading.Tasks;
using IBackend4 = ElriVel.ApiV3Client.BackAPI.IBackend;
namespace RallaVia.WPF {

	internal record Video {
		public Video() {
		}
		protected Video( Video original ) {
		}

		public record DrawContext( V4.View View, IProgram.Skd.Playitem Play ) : IDrawContext<IProgram.Skd.Media> {
			/// <summary>
			/// The renderer is picked again on every paint call.
			/// </summary>
			public Task Paint( IContext o, IProgram.Skd.Media media ) => Pick( o ).Paint( o, media );
			public IDrawContext<IProgram.Skd.Media> Pick( IContext o ) {
				var player = Play.player;
				if ( string.IsNullOrEmpty( player ) ) {
					player = o.Service<MID6.CONFIG4.IConfig4<IBackend4.ApiV3EdgeDevAttribute>>( )
						.Find( o )?.video_player;
				}
				// Only the VLC type selects VLC; any other value, including null, selects KLite.
				if ( player == IBackend4.ApiV3EdgeDevAttributePlayer.VLC.Type ) {
					return new VLC.DrawContext( View, Play );
				} else {
					return new KLite.DrawContext( View, Play );
				}
			}
		}
	}
}
