namespace RallaVia.Render;

/// <summary>
/// The renderer (011 Drawing on Windows): a scene per program, found again for the same program,
/// a pop-up per shown program, and a view per block that draws a playlist item or the bare block.
/// </summary>
public interface IControl
{
    event EventHandler? VolumeChanged;

    IElement Find(Program.IElement prog);
    IElement Show(Program.IElement prog);
    Task Stop(RallaVia.IContext o);

    /// <summary>
    /// Holds the screen while o lives (a pause).
    /// </summary>
    Task Lock(RallaVia.IContext o);
}

/// <summary>
/// The scene of one program.
/// </summary>
public interface IElement
{
    Task Draw(RallaVia.IContext o);
    IElement<Program.IContent> Find(Block.IElement block);
}

/// <summary>
/// The view of one block: Draw(o, item) shows a playlist item until o ends, Draw(o) the block
/// itself.
/// </summary>
public interface IElement<T>
{
    object Element { get; }
    Task Draw(RallaVia.IContext o, T item);
    Task Draw(RallaVia.IContext o);
}

public interface IContent
{
    Task Paint(RallaVia.IContext o);
}

public interface IContent<T>
{
    Task Paint(RallaVia.IContext o, T item);
}

public enum Horizontal { Left, Center, Right }

public enum Vertical { Top, Middle, Bottom }

public enum Stretch { None, Fill, Uniform, UniformToFill }

public record Size<T>
{
    public T w { get; init; } = default!;
    public T h { get; init; } = default!;
}

/// <summary>
/// Left, top, right and bottom; new(other) copies other, or gives zeros for null.
/// </summary>
public class Rect<T>
{
    public T l { get; set; } = default!;
    public T t { get; set; } = default!;
    public T r { get; set; } = default!;
    public T b { get; set; } = default!;

    public Rect() { }

    public Rect(Rect<T>? other)
    {
        if (other is null) return;
        (l, t, r, b) = (other.l, other.t, other.r, other.b);
    }
}

/// <summary>
/// How a picture is encoded: the type, a quality (0-100) and the longest side in pixels.
/// </summary>
public record Encode(string MimeType)
{
    public int? Quality { get; init; }
    public int? MaxSide { get; init; }
}

/// <summary>
/// The look of a text or button: unset properties keep the view's own.
/// </summary>
public class Text
{
    public static Text Empty => new();

    public string? Content { get; set; }
    public IProgram.Skd.Font? Font { get; set; }
    public IProgram.Skd.Style.Border? Border { get; set; }
    public string? ForeColor { get; set; }
    public string? BackColor { get; set; }
    public Rect<int>? Margin { get; set; }
    public Rect<int>? Padding { get; set; }
    public Stretch? Stretch { get; set; }
    public Vertical? Vertical { get; set; }
    public Horizontal? Horizontal { get; set; }
    public Program.IMedia? BG { get; set; }
}
