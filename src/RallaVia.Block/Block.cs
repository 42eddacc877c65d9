namespace RallaVia.Block;

/// <summary>
/// A block of a program: plays its playlists (or shows itself) through the renderer, switches
/// playlists and items, and raises clicks.
/// </summary>
public interface IElement : Program.IElement<IProgram.Skd.Block>
{
    Program.IElement PG { get; }

    void Stop(RallaVia.IContext o, SensorTriggered e);
    void Play(RallaVia.IContext o, (SensorTriggered e, ulong? p) a);
    void Home(RallaVia.IContext o, SensorTriggered e);
    void Next(RallaVia.IContext o, (SensorTriggered e, ulong? p) a);
    void Next(RallaVia.IContext o, SensorTriggered e);
    void Prev(RallaVia.IContext o, SensorTriggered e);
    void Goto(RallaVia.IContext o, (SensorTriggered, int) a);

    Task Show(RallaVia.IContext o, Program.IContent item);
    Task Show(RallaVia.IContext o, IContent list);
    Task Show(RallaVia.IContext o);

    ICollection<Interaction.IElement> When { get; }
    ICollection<Interaction.IElement> Then { get; }
    IEnumerable<IProgram.Skd.Interaction> Interactive();

    Render.Horizontal? Horizontal { get; }
    Render.Vertical? Vertical { get; }
    Render.Stretch? Stretch { get; }
    IProgram.Skd.Font Font { get; }
    Render.Size<int> Size { get; }
    Program.IContent Find(IProgram.Skd.Playitem a);

    Program.IMedia BG { get; set; }
    IContent Default { get; set; }
    IElement Link { get; set; }
    IButton Btn { get; set; }
    Type Type { get; }
    bool Clickable { get; }
    void Click(RallaVia.IContext o);
}

/// <summary>
/// A playlist of a block: its items and the place of the one playing.
/// </summary>
public interface IContent : Program.IElement<IProgram.Skd.Playlist>
{
    Program.IContent Find();
    Program.IContent Next();
    bool Playable(DateTimeOffset dt);
    bool Forward();
    bool Empty();
    bool Ended();
    void Move();
    void Goto(int idx);
    void Goto(Program.Direction dir);
    void Drop(Program.IContent a);
}

/// <summary>
/// A block's button: normal and pressed looks, exclusive within its group.
/// </summary>
public interface IButton
{
    event EventHandler<Render.Text> Unchecked;
    event EventHandler<Render.Text> Checked;
    Render.Text Default { get; set; }
    Render.Text Pressed { get; }
    Render.Text Current { get; }
    string Group { get; set; }
    void Check();
    void Uncheck();
}

/// <summary>
/// block_type_id.
/// </summary>
public enum Type
{
    Container = 1,
    Image = 2,
    Title = 3,
    Video = 4,
    Clock = 5,
    Annotation = 6,
    Copy = 7,
    Custom = 1002,
}

/// <summary>
/// The keys of argument.block_type, argument.interactive_type and default_style.
/// </summary>
public record Key(string Value)
{
    public static readonly Key Format = new("@format");
    public static readonly Key Text = new("@text");
    public static readonly Key Table = new("@table");
    public static readonly Key TablePage = new("@tablepage");
    public static readonly Key GroupText = new("@grouptext");
    public static readonly Key Speech = new("@speech");
    public static readonly Key Sensor = new("@sensor");
    public static readonly Key Pressed = new("@pressed");

    public static implicit operator string(Key k) => k.Value;
}

/// <summary>
/// variable_type values of a table column.
/// </summary>
public static class Column
{
    public const string Icon = "icon";
}
