/*
 * Renders a play item's text into a view as a wrapping text block inside a clipped background
 * border, using the item's font, colour and background settings. When the item's effect is
 * nonzero, the text scrolls from one edge of the view to the opposite edge once it has a laid-out
 * size. With a zero duration the scroll runs once and then cancels the context; otherwise it
 * repeats forever.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RallaVia.WPF {
	internal record Text {
		public Text() {
		}
		protected Text( Text original ) {
		}

		public record DrawContext( V4.View View, IProgram.Skd.Playitem Play ) : IDrawContext<IProgram.Skd.Media> {
			public Task Paint( IContext o, IProgram.Skd.Media media ) {
				var text = Common.ContentText( Play );
				var weight = Common.FontWeight( Play );
				var style = Common.FontStyle( Play );
				var fontsize = Common.FontSize( Play );
				var font = Common.FontFamily( Play );
				// A null foreground falls back to the system highlight-text brush, and a null
				// background falls back to transparent.
				var fore = Common.Foreground( Play ) ?? SystemColors.HighlightTextBrush;
				var back = Common.Background( Play, o, View.Data ) ?? Brushes.Transparent;

				return View.Draw( o, canvas => {
					var transform = new TranslateTransform();
					var elem = Common.TextBlock( View.Data );
					elem.TextWrapping = TextWrapping.Wrap;
					elem.TextTrimming = TextTrimming.None;
					elem.FontStretch = FontStretches.Normal;
					elem.FontWeight = weight; // bold bolder
					elem.FontStyle = style; // normal italic oblique
					elem.FontSize = fontsize;
					elem.FontFamily = font;
					elem.Foreground = fore;
					elem.RenderTransform = transform;
					elem.Text = text;
					Common.Then( View.Data, o, elem );
					// Scroll time grows with distance and shrinks as speed rises; a null speed
					// counts as 1, so a distance of 235 gives (235 + 5) / 24 * (520 - 40) = 4800
					// ms.
					TimeSpan ScrollTime( double distance ) {
						const int K = 5;
						const int K1 = 520;
						const int K2 = 40;
						const int K3 = 24;
						var speed = Play.speed ?? 1;
						var milliseconds = ( ( distance + K ) / K3 ) * ( K1 - speed * K2 );

						return TimeSpan.FromMilliseconds( milliseconds );
					}
					// The animation is set up on size change because the distances need the
					// element's laid-out ActualWidth and ActualHeight.
					elem.SizeChanged += ( a, e ) => {
						if ( Play.effect == 0 ) return; // none
						// Setting the start offset below makes the transform nonzero, so later
						// size changes do not restart a running scroll.
						if ( transform.X != 0 ) return;
						if ( transform.Y != 0 ) return;

						var animation = new System.Windows.Media.Animation.DoubleAnimation( );
						animation.RepeatBehavior = Play.duration != 0 ?
							System.Windows.Media.Animation.RepeatBehavior.Forever :
							new System.Windows.Media.Animation.RepeatBehavior( 1 );
						elem.Unloaded += ( _, _ ) => {
							transform.BeginAnimation( TranslateTransform.XProperty, null );
							transform.BeginAnimation( TranslateTransform.YProperty, null );
						};
						if ( Play.duration == 0 ) {
							animation.Completed += (_, _) => o.Cancel( );
						}

						// The text starts just past one edge of the view and travels the view size
						// plus its own size, until it has fully left the opposite edge.
						if ( Play.effect == 1 ) { // top
							var distance = elem.ActualHeight + View.Data.height;
							animation.Duration = ScrollTime( distance );
							animation.From = transform.Y = View.Data.height;
							animation.To = -elem.ActualHeight;
							transform.BeginAnimation( TranslateTransform.YProperty, animation );
						} else if ( Play.effect == 2 ) { // bottom
							var distance = elem.ActualHeight + View.Data.height;
							animation.Duration = ScrollTime( distance );
							animation.From = transform.Y = -elem.ActualHeight;
							animation.To = View.Data.height;
							transform.BeginAnimation( TranslateTransform.YProperty, animation );
						} else if ( Play.effect == 3 ) { // left
							var distance = elem.ActualWidth + View.Data.width;
							animation.Duration = ScrollTime( distance );
							animation.From = transform.X = View.Data.width;
							animation.To = -elem.ActualWidth;
							transform.BeginAnimation( TranslateTransform.XProperty, animation );
						} else if ( Play.effect == 4 ) { // right
							var distance = elem.ActualWidth + View.Data.width;
							animation.Duration = ScrollTime( distance );
							animation.From = transform.X = -elem.ActualWidth;
							animation.To = View.Data.width;
							transform.BeginAnimation( TranslateTransform.XProperty, animation );
						}
					};

					{
						// With Stretch None the text keeps its natural size, and the edge
						// alignment makes offsets count from the view's top or left; the border's
						// clipping hides text outside the view.
						var border = new Border( ) {
							Background = back,
							Padding = new Thickness( 0 ),
							Child = new Viewbox( ) {
								Stretch = Stretch.None,
								VerticalAlignment = Play.effect == 1 || Play.effect == 2 ?
									VerticalAlignment.Top : VerticalAlignment.Stretch,
								HorizontalAlignment = Play.effect == 3 || Play.effect == 4 ?
									HorizontalAlignment.Left : HorizontalAlignment.Stretch,
								Child = elem,
							},
							ClipToBounds = true,
						};
						Common.Draw( canvas, border );
					}
				} );
			}
		}
	}
}
