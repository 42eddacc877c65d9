// Stand-in for the renderer (011 Drawing, WPF, on Windows): implements the renderer contract
// (Render.IControl, its scenes and block views) and records what it is asked to show instead of
// drawing it. Register it as the app does the real one: app.Use<Render.IControl>(new Renderer()).
namespace RallaVia.Stubs;

public class Renderer : Render.IControl
{
    /// <summary>
    /// One thing shown: a program's scene ("program"), a pop-up ("popup"), a playlist item
    /// ("item", with its media) or a bare block ("block").
    /// </summary>
    public record Shown(string Kind, ulong Program, ulong? Block = null, ulong? Media = null);

    readonly List<Shown> shown = new();
    readonly Dictionary<Program.IElement, Scene> scenes = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Media it cannot show (as a renderer that fails to open them): drawing one fails.
    /// </summary>
    public readonly HashSet<ulong> Refused = new();

    public event EventHandler? VolumeChanged;

    /// <summary>
    /// Raised for each thing shown, as it is recorded.
    /// </summary>
    public event Action<Shown>? Drawn;

    public IReadOnlyList<Shown> List()
    {
        lock (shown) return shown.ToList();
    }

    /// <summary>
    /// Ends with the first thing shown (recorded before or after the call) that matches.
    /// </summary>
    public Task<Shown> Wait(Func<Shown, bool> match, TimeSpan timeout)
    {
        var done = new TaskCompletionSource<Shown>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<Shown> cb = s => { if (match(s)) done.TrySetResult(s); };
        lock (shown)
        {
            Drawn += cb;
            if (shown.FirstOrDefault(match) is { } s)
                done.TrySetResult(s);
        }
        return done.Task.WaitAsync(timeout).ContinueWith(t => { Drawn -= cb; return t; }).Unwrap();
    }

    void Record(Shown s)
    {
        lock (shown)
        {
            shown.Add(s);
            Drawn?.Invoke(s);
        }
    }

    public Render.IElement Find(Program.IElement prog)
    {
        lock (scenes)
        {
            if (!scenes.TryGetValue(prog, out var s))
                scenes.Add(prog, s = new Scene(this, prog, "program"));
            return s;
        }
    }

    public Render.IElement Show(Program.IElement prog) => new Scene(this, prog, "popup");

    public Task Stop(IContext o) => Task.CompletedTask;

    /// <summary>
    /// Holds the screen until o ends.
    /// </summary>
    public Task Lock(IContext o) => o.Wait().ContinueWith(_ => { });

    record Scene(Renderer Owner, Program.IElement Prog, string Kind) : Render.IElement
    {
        public Task Draw(IContext o)
        {
            Owner.Record(new(Kind, Prog.Schema.id));
            return Task.CompletedTask;
        }

        public Render.IElement<Program.IContent> Find(Block.IElement block) => new View(this, block);
    }

    record View(Scene Scene, Block.IElement Block) : Render.IElement<Program.IContent>
    {
        public object Element => Block;

        public Task Draw(IContext o, Program.IContent item)
        {
            lock (Scene.Owner.Refused)
                if (Scene.Owner.Refused.Contains(item.Media.Schema.id))
                    throw new OperationFailed(o, 500) { Detail = "cannot show the media" };
            Scene.Owner.Record(new("item", Scene.Prog.Schema.id, Block.Schema.id, item.Media.Schema.id));
            return Task.CompletedTask;
        }

        public Task Draw(IContext o)
        {
            Scene.Owner.Record(new("block", Scene.Prog.Schema.id, Block.Schema.id));
            return Task.CompletedTask;
        }
    }
}
