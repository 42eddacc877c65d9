namespace RallaVia;

/// <summary>
/// One stored setting: Find loads it, Save stores it and returns the previous value, Drop removes
/// it and returns what it was.
/// </summary>
public interface IConfig4<V>
{
    V? Find(IContext o);
    V? Save(IContext o, V next);
    V? Drop(IContext o);
}

/// <summary>
/// The factory of settings stores (service IConfig4): JSON files in the app's CNF folder and
/// isolated storage (US4D).
/// </summary>
public interface IConfig4
{
    /// <summary>
    /// Init makes the value of a missing file; R converts after reading, W before writing.
    /// </summary>
    public record Formatter<V>(Func<IContext, V>? Init)
    {
        public Formatter() : this(default(Func<IContext, V>)) { }

        public Func<IContext, V, V> R { get; init; } = static (_, v) => v;
        public Func<IContext, V, V> W { get; init; } = static (_, v) => v;
    }

    IConfig4<V> JSON<V>(string name);
    IConfig4<V> JSON<V>(string name, Formatter<V> f);
    IConfig4<V> US4D<V>(string name);
}

public static class IConfig4Ex
{
    /// <summary>
    /// A JSON store whose missing file is made by init. An extension, so that a target-typed
    /// new(..) argument picks the Formatter overload.
    /// </summary>
    public static IConfig4<V> JSON<V>(this IConfig4 conf, string name, Func<IContext, V> init)
        => conf.JSON(name, new IConfig4.Formatter<V>(init));
}

/// <summary>
/// The second settings API (service Config5.IControl): stores that are also IConfig4 stores.
/// </summary>
public interface Config5
{
    public interface IElement<V> : IConfig4<V> { }

    public record Hook<V>(Func<IContext, V>? Init) : IConfig4.Formatter<V>(Init)
    {
        public Func<IContext, V, V> BeforeWrite { get => W; init => W = value; }
        public Func<IContext, V, V> AfterRead { get => R; init => R = value; }
    }

    public interface IControl
    {
        IElement<V> JSON<V>(string name);
        IElement<V> JSON<V>(string name, Hook<V> hook);
        IElement<V> US4D<V>(string name);
        IElement<V> GRPC<V>(string name) where V : Google.Protobuf.IMessage<V>, new();
    }
}

public record ConfigUpdated<V>(V? Prev, V? Next);
public record Config4Updated<V>(V? Prev, V? Next);
public record Config4Loaded<V>();
public record Config4Saved<V>();
public record Config4Dropped<V>();
