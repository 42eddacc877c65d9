/*
 * Chooses a video renderer for each item: the item's own player setting wins, otherwise the scene
 * control's current player kind is used.
 */
using System.Threading.Tasks;

namespace RallaVia.Drawing;

internal record Video
{
    public record DrawContext(View View) : Render.IContent<Program.IContent>
    {
        public Task Paint(IContext o, Program.IContent item)
        {
            var playerKind = ((Program.IElement<IProgram.Skd.Playitem>)item).Schema.player ?? View.Current.Control.PlayerKind.Get();
            // Only the VLC player type gets the VLC renderer, and any other kind, including an
            // unknown one, goes to KLite.
            Render.IContent<Program.IContent> context = playerKind == IBackend4.ApiV3EdgeDevAttributePlayer.VLC.Type
                ? new VLC.DrawContext(View)
                : new KLite.DrawContext(View);
            return context.Paint(o, item);
        }
    }
}
