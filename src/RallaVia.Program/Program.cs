namespace RallaVia.Program;

/// <summary>
/// Playback control: plays the program tree of a schedule item through the renderer, jumps,
/// books, pauses, locks and shows overlays.
/// </summary>
public interface IControl
{
    ISchedule? Schedule { get; set; }
    IElement? Playing { get; set; }
    IElement? Current { get; set; }

    void Lock(RallaVia.IContext o, string reason);
    void Back(RallaVia.IContext o);
    void Hide(RallaVia.IContext o, SensorTriggered? e);
    void Play(RallaVia.IContext o);
    void Play(RallaVia.IContext o, (SensorTriggered? a, ulong? b) parm);
    void Home(RallaVia.IContext o, SensorTriggered? e);
    void Next(RallaVia.IContext o, (SensorTriggered? a, IElement? b) parm);
    void Prev(RallaVia.IContext o, SensorTriggered? e);
    void Show(RallaVia.IContext o, (SensorTriggered? a, IElement b) parm);
}

/// <summary>
/// A node of the schedule model with the schema it was built from.
/// </summary>
public interface IElement<T>
{
    T Schema { get; }
}

/// <summary>
/// A program: its blocks, child programs, interactions and how it plays.
/// </summary>
public interface IElement : IElement<IProgram.Skd.Program>
{
    ISource Root { get; }
    IEnumerable<Interaction.IEvaluation> Evaluations { get; set; }
    IEnumerable<Sensor.IPoint> Acceptable { get; set; }
    ICollection<Interaction.IElement> When { get; }
    ICollection<Interaction.IElement> Then { get; }

    Task Play(RallaVia.IContext o, SensorTriggered e);
    Task Show(RallaVia.IContext o, SensorTriggered e);
    void Stop(RallaVia.IContext o, SensorTriggered e);

    IEnumerable<IElement>? Children { get; set; }
    void Child(Action<IElement> cb);
    IElement? Child(ulong? id);
    IElement? Home { get; set; }
    IMedia? BG { get; set; }
    Type Type { get; }
    Render.Size<int> Size { get; }
    TimeSpan Duration { get; }
    string? PlayId { get; set; }
    bool Virtual { get; }

    Block.IElement? Block(ulong? id);
    Block.IElement? Block(Func<Block.IElement, bool> comp);
    IEnumerable<Block.IElement> Block();
}

/// <summary>
/// A built schedule: its items, programs and media, and the item active at a time.
/// </summary>
public interface ISource : IElement<IProgram.Skd>
{
    bool? Exclusive { get; }
    DateTimeOffset DateTime { get; }

    /// <summary>
    /// The active item (or null) and how long until the choice may change (null: never).
    /// </summary>
    (ISchedule?, TimeSpan?) Find(DateTimeOffset dt);
    IMedia? Media(string id);
    IMedia? Media(ulong? id);
}

/// <summary>
/// A schedule item and the program it plays.
/// </summary>
public interface ISchedule : IElement<IProgram.Skd.Schedule>
{
    IElement Elem { get; }
    bool Expired(DateTimeOffset dt);
    bool Actived(DateTimeOffset dt);
    TimeSpan? Arrival(DateTimeOffset dt);
    TimeSpan? Remain(DateTimeOffset dt);
    DateTimeOffset? StartAt { get; }
}

/// <summary>
/// One playlist item of a block.
/// </summary>
public interface IContent : IElement<IProgram.Skd.Playitem>
{
    Block.IElement Block { get; }
    IMedia Media { get; }
    Volume Volume { get; }
    Render.Stretch Stretch { get; }
    Effect Effect { get; }
    Media Type { get; }
    TimeSpan? Position { get; }
    TimeSpan? Duration { get; }
    string PlayId { get; set; }
}

/// <summary>
/// A media file of the schedule: where it lies, when it expires, and whether it is broken.
/// </summary>
public interface IMedia : IElement<IProgram.Skd.Media>
{
    DateTimeOffset? Expiration { get; }
    IProgram.Skd.Font Font { get; }
    Media Type { get; }
    Uri? Thumb { get; }
    Uri? Uri { get; }
    Uri File { get; }
    bool Corrupted();
    bool Retryable();
    bool Playable(DateTimeOffset dt);
    bool Expired(DateTimeOffset dt);
    void Corrupt(OperationFailed e);
    void Corrupt(Exception e);
    void Corrupt(bool flag);
}

/// <summary>
/// skditem_type_id.
/// </summary>
public enum SkdItem
{
    Undecided = 0,
    Once = 1,
    DateRange = 2,
    SpecificDay = 3,
    SpecificDayWholeMonth = 4,
    Weekdays = 5,
    Weekend = 6,
    Everyday = 7,
    DailyWholeMonth = 8,
}

/// <summary>
/// prog_type_id.
/// </summary>
public enum Type
{
    Content = 0,
    Subtitle = 1,
    Scroll = 2,
    Group = 3,
    Container = 4,
    Silent = 5,
    Asset = 6,
    Advertising = 7,
}

/// <summary>
/// media_type_id.
/// </summary>
public enum Media
{
    Text = 1,
    Image = 2,
    Audio = 3,
    Video = 4,
    Vlc = 5,
    Browser = 6,
    Url = 7,
    Pdf = 8,
    Html = 9,
    Youtube = 10,
    Stream = 11,
    Vimeo = 12,
    Visual = 13,
    WebMedia = 14,
    Weather = 15,
    Zip = 16,
    Google = 17,
}

/// <summary>
/// Playitem effect: the transitions and the text effects.
/// </summary>
public enum Effect
{
    None = 0,
    ZoomIn = 1,
    ZoomOut = 2,
    SlideLeft = 3,
    SlideRight = 4,
    SlideUp = 5,
    Fade = 6,
    ScrollUp = 7,
    ScrollDown = 8,
    ScrollLeft = 9,
    ScrollRight = 10,
    TweetSlide = 15,
    TweetColorCycle = 16,
}

public enum Direction { Next, Prev }

public record Volume(bool Muted, int Level);
