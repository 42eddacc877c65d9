/*
 * Mirrors another block from the same layer by painting a rectangle filled with a VisualBrush of
 * that block's rendered element. Block looks up the target by mirror_block_index and throws
 * NotFound when nothing matches. Paint resolves the target before drawing, and once the canvas
 * loads it waits until the target's element exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using V4;

namespace RallaVia.WPF
{
    internal record Copy()
    {
        public record DrawContext(V4.View View) : IDrawContext
        {
            public IRender3.View Block(IContext o)
            {
                // FirstOrDefault means the first block with a matching index wins if several share
                // it.
                var targetBlock = View.Layer.Data.block_list.FirstOrDefault(block => 
                    block.index == View.Data.mirror_block_index);
                if (targetBlock == null) throw new NotFound(o)
                {
                    Detail = "mirror target not found"
                };

                return View.Layer.View(targetBlock);
            }

            public Task Paint(IContext o)
            {
                var block = Block(o);
                return View.Draw(o, canvas =>
                {
                    // The brush is built only after the canvas loads, since the source element may
                    // not exist before then.
                    canvas.Loaded += async (_, _) =>
                    {
                        var visual = await V();
                        // Stretch.None keeps the source's own size instead of scaling it to fill
                        // the rectangle.
                        var brush = new VisualBrush(visual)
                        {
                            Stretch = Stretch.None
                        };

                        var rectangle = new Rectangle
                        {
                            Fill = brush
                        };

                        Common.Draw(canvas, rectangle);
                    };

                    async Task<Visual?> V()
                    {
                        var element = block.Element;
                        // Polls once a second through o.Wait for as long as the target block's
                        // Element stays null.
                        while (element is null)
                        {
                            await o.Wait(TimeSpan.FromSeconds(1));
                            element = block.Element;
                        }
                        return element as Visual;
                    }
                });
            }
        }
    }
}
