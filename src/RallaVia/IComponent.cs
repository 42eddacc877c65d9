namespace RallaVia;

/// <summary>
/// A part of the app. Use and Service run Setup once, when the part is registered.
/// </summary>
public interface IComponent
{
    void Setup(IExpress app);
}

/// <summary>
/// A part that needs the service T, which Use resolves and hands in.
/// </summary>
public interface IComponent<T>
{
    void Setup(IExpress app, T dep);
}

/// <summary>
/// A registered part whose Final runs when the app quits.
/// </summary>
public interface IFinalize
{
    Task Final(IContext o);
}

public record ClientInitializing();
public record ClientSettled(string Key, object? Value);
