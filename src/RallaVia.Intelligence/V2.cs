namespace RallaVia.Intelligence;

/// <summary>
/// The business-intelligence part the composition registers. Its link and export protocol are
/// not in the tree (only the Intelligence* events of Messages.cs are), so it sets up nothing.
/// </summary>
record V2 : IComponent
{
    public void Setup(IExpress app) { }
}
