/*
 * Renders a scene's blocks onto a WPF Canvas and saves the result as a JPEG stream. Views are
 * cached per block schema id. Save runs on the control's dispatcher: it drops old views, redraws
 * every block, lays out and renders the canvas at the schema size, then encodes it. Emitter holds
 * callbacks that each fire on the next Emit only.
 */
using static RallaVia.IProgram.Skd;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RallaVia.Drawing {
	record Scene(Control Control, Program.IElement Self) : Render.IElement {
		public Emitter<ConfigUpdated<IBackend4.ApiV3EdgeDevOrganization>> LocationChanged { get; init; }
		readonly public Dictionary<ulong, View> Dict = new();
		public Lazy<Canvas> Elem = new();

		/// <summary>
		/// Looks up or creates the view under a lock on the scene, so concurrent block draws share
		/// one view per schema id.
		/// </summary>
		public Render.IElement<Program.IContent> Find(Block.IElement block) {
			lock (this) {
				if (Dict.TryGetValue(block.Schema.id, out var view))
					return view;
				view = new(this, block);
				Dict.Add(block.Schema.id, view);
				return view;
			}
		}

		public virtual Task Draw(IContext o, Func<Canvas, Task> cb) => WPF.Draw(o, (Window window) => {
			if (!Elem.IsValueCreated)
				Elem = new(() => new Canvas());

			return cb(Elem.Value);
		});

		public virtual Task Draw(IContext o, Action<Canvas> cb) => Draw(o, (Canvas ui) => {
			cb(ui);
			return Task.CompletedTask;
		});
		public virtual Task Draw(IContext o) => Draw(o, (Canvas _) => { });

		public Task<Stream> Save(IContext o) => Control.Self.Dispatcher
			.InvokeAsync(async () => {
				if (!Elem.IsValueCreated)
					Elem = new(() => new() {
						Height = Self.Schema.height,
						Width = Self.Schema.width,
					});

				// Clears the views and canvas children left by an earlier save, so Find builds
				// fresh views for this render.
				if (Dict.Count != 0) {
					Elem.Value.Children.Clear();
					Dict.Clear();
				}

				await Task.WhenAll(Self.Block().Select(block => {
					var content = block.Default?.Find();
					var view = Find(block);

					// Blocks with default content draw that content, and the rest draw empty.
					return content != null ? view.Draw(o, content) : view.Draw(o);
				}));

				// An empty stream is returned when no views were drawn.
				if (Dict.Count == 0)
					return new MemoryStream();

				var container = Elem.Value;
				container.Measure(new(Self.Schema.width, Self.Schema.height));
				container.Arrange(new(0, 0, Self.Schema.width, Self.Schema.height));
				container.UpdateLayout();

				// At 96 dpi, one device-independent unit is one pixel, so a schema of 800 by 600
				// gives an 800 by 600 bitmap.
				var render = new RenderTargetBitmap(Self.Schema.width, Self.Schema.height, 96, 96, PixelFormats.Pbgra32);

				render.Render(container);

				var encoder = new JpegBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(render));

				Stream stream = new MemoryStream();
				encoder.Save(stream);
				// The stream is rewound so readers start at the first byte.
				stream.Position = 0;
				return stream;
			}, DispatcherPriority.Normal, o.Cancellation()).Result;

		public record Emitter<V> {
			List<Action<V>> List = new();

			/// <summary>
			/// Swaps in a new list under the lock, so Emit runs callbacks outside the lock and
			/// callbacks added during Emit wait for the next one.
			/// </summary>
			public List<Action<V>> Take() {
				lock (this) {
					var list = this.List;
					this.List = new();
					return list;
				}
			}

			public void Once(Action<V> cb) {
				lock (this)
					List.Add(cb);
			}

			public void Emit(V e) {
				var list = Take();

				foreach (var cb in list)
					cb(e);
			}
		}
	}
}
