namespace RallaVia;

/// <summary>
/// The printers a program can print to (service Printer.ICollect), each joined under its name.
/// </summary>
public interface Printer
{
    public record Key(string Name);

    public interface IControl<T> { }

    public interface ICollect
    {
        IControl<Program.IElement>? Find(Key k);
        void Join<A>(Key k, IControl<A> v);
    }
}
