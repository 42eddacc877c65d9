namespace RallaVia.Command;

/// <summary>
/// The device command table (006 Backend.Command), under the shape of ICommand.
/// </summary>
public interface IControl : ICommand
{
}
