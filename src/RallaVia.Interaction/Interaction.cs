namespace RallaVia.Interaction;

/// <summary>
/// An interaction of a program: when it fires (When) and what it does (Then), run through
/// Execute; it also carries the value or speech it shows.
/// </summary>
public interface IElement : Program.IElement<IProgram.Skd.Interaction>
{
    delegate Task Callback<T>(RallaVia.IContext o, IContent<T> content);

    IProgram.Skd.Interaction.Arguments Attr { get; }
    IProgram.Skd.Event? Event { get; set; }
    Program.IMedia? BG { get; set; }
    string When { get; }
    string Then { get; }
    Func<RallaVia.IContext, SensorTriggered, Task>? Execute { get; set; }

    void MultiContent(Callback<IProgram.Skd.Block.SpeechText> cb);
    void ValueContent(Func<object?> cb);
    void ValueChanged(Action<object> cb);
    void ValueChanged();
}

/// <summary>
/// What a speech item shows and says.
/// </summary>
public interface IContent<T>
{
    T Item { get; }
    string? Display { get; }
    string? Speech { get; }
}

/// <summary>
/// One rule of the playing program over sensor values; Hit raises SensorTriggered when it holds.
/// </summary>
public interface IEvaluation
{
    IElement Self { get; }
    IEnumerable<Sensor.IPoint> Pts { get; }
    void Hit(RallaVia.IContext o, Sensor.Batch a);
}

/// <summary>
/// The interaction engine (015 InteractionV3): evaluates sensor values against the playing
/// program's rules and runs the triggered interactions.
/// </summary>
public interface IControl
{
    IEnumerable<IEvaluation> Evaluation(Program.IElement e);
    IEnumerable<Sensor.IPoint> Points { get; }
    IEnumerable<Sensor.Value> Accept(IEnumerable<Sensor.Value> list);
    void Evaluate(RallaVia.IContext o, IEnumerable<Sensor.Value> data);
    void Evaluate(RallaVia.IContext o, Sensor.ICache a);
    void Evaluate(RallaVia.IContext o, Sensor.Value data);
}

/// <summary>
/// The keys of on.evt, on.type, when.type, then.type and todo.action.
/// </summary>
public record Type(string Key)
{
    public static readonly Type Block = new(nameof(Block));
    public static readonly Type Signage = new(nameof(Signage));
    public static readonly Type InternalEvent = new(nameof(InternalEvent));
    public static readonly Type IdleTimeout = new(nameof(IdleTimeout));
    public static readonly Type UserInteracted = new(nameof(UserInteracted));
    public static readonly Type BlockClicked = new(nameof(BlockClicked));
    public static readonly Type SensorInput = new(nameof(SensorInput));
    public static readonly Type ValueChanged = new(nameof(ValueChanged));
    public static readonly Type PlayDefaultProg = new(nameof(PlayDefaultProg));
    public static readonly Type PlayPrevProg = new(nameof(PlayPrevProg));
    public static readonly Type PlayProg = new(nameof(PlayProg));
    public static readonly Type CallHttp = new(nameof(CallHttp));
    public static readonly Type RunExe = new(nameof(RunExe));
    public static readonly Type Minimize = new(nameof(Minimize));
    public static readonly Type ShowDialog = new(nameof(ShowDialog));
    public static readonly Type DisplayImage = new(nameof(DisplayImage));
    public static readonly Type ChangeStyle = new(nameof(ChangeStyle));
    public static readonly Type ShowFormat = new(nameof(ShowFormat));
    public static readonly Type ShowValue = new(nameof(ShowValue));
    public static readonly Type ShowImage = new(nameof(ShowImage));
    public static readonly Type SpeakContents = new(nameof(SpeakContents));
    public static readonly Type PlayDefaultPlaylist = new(nameof(PlayDefaultPlaylist));
    public static readonly Type PlayPlaylist = new(nameof(PlayPlaylist));
    public static readonly Type PlayNextItem = new(nameof(PlayNextItem));
    public static readonly Type PlayPrevItem = new(nameof(PlayPrevItem));
    public static readonly Type PlayFirstItem = new(nameof(PlayFirstItem));

    public static implicit operator string(Type t) => t.Key;
}

/// <summary>
/// The operators of an event condition.
/// </summary>
public static class Op
{
    public const string EQ = "==";
    public const string NE = "!=";
    public const string HAS = "has";
    public const string NOTHAS = "nothas";
    public const string LT = "<";
    public const string GT = ">";
    public const string LE = "<=";
    public const string GE = ">=";
}
