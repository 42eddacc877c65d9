/*
 * Paints a live mirror of another element: once the drawing canvas loads, it waits for the linked
 * element to exist, then fills a rectangle with an unstretched visual brush of it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static RallaVia.Drawing.Common;
using System.Runtime;
using RallaVia.Render;

namespace RallaVia.Drawing;

/// <summary>
/// Mirrors content of the other <see cref="Render.IElement{T}"/>
/// </summary>
internal record Copy
{
  public record DrawContext(View View) : IContent
  {
    public Task Paint(IContext o)
    {
      var block = Block(o);
      return View.Draw(o, canvas =>
      {
        canvas.Loaded += async (a, e) =>
        {
          async Task<Visual?> Wait()
          {
            // rendering can not render a child until parent is being rendered
            var elem = block.Element;
            // Polls once a second until the target has been rendered; there is no timeout.
            while (elem == null)
            {
              await o.Wait(TimeSpan.FromSeconds(1));
              elem = block.Element;
            }
            // An element that is not a Visual yields null, leaving the brush empty.
            return elem as Visual;
          }

          var visual = await Wait();
          var brush = new VisualBrush
          {
            Visual = visual,
            Stretch = System.Windows.Media.Stretch.None
          };
          var rect = new Rectangle
          {
            Fill = brush
          };
          Common.Draw(canvas, rect);
        };
      });
    }

    public Render.IElement<Program.IContent> Block(IContext o)
    {
      var id = View.Block.Link;
      // A view without a link has no target, so painting throws before any drawing starts.
      if (id == null) throw new NotFound(o) { Detail = "mirror target not found" };
      return View.Current.Find(id);
    }
  }
}
