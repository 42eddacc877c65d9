namespace RallaVia;

/// <summary>
/// The printers a program can print to (service Printer.ICollect), each joined under its name.
/// No part of the app calls the collection, so ICollect has no members.
/// </summary>
public interface Printer
{
    public record Key(string Name);

    public interface IControl<T> { }

    public interface ICollect { }
}
