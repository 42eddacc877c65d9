/*
 * Draws a view's block as text inside a padded Border. The parameterless Paint derives the text,
 * an optional file watcher and the button settings from the block, and the other Paint applies
 * them before drawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaVia.Drawing;

internal record Button {
public
	record DrawContext(View View):Render.IContent {
		public Task Paint(IContext o,DataContext datactx) =>View.Draw(o,(dc) => {
			TextBlock elem = datactx.Text.Element;
			if(datactx.Watch is not null) Common.Apply(elem,o,datactx.Watch);
			Border border = new Border() {
				Padding=WPF.Padding,
				Child=elem
			};
			// Button settings apply to the border, not to the text.
			if(datactx.Btn is not null) Common.Apply(datactx.Btn,o,border);
			View.Then(o,elem,border);
			Common.Draw(dc,border);
		});
		public Task Paint(IContext o) =>Paint(o,new DataContext(WPF.Textify(View.Block)) {
			Watch=WPF.ContentWatch(View.Block),
			Btn=View.Block.Btn
		});
	}
public
	record DataContext(Text Text) {
		public System.IO.FileSystemWatcher? Watch;
		public Block.IButton? Btn;
	}
}
