/*
 * Registers the program, player and speech controls that the app resolves by interface.
 */
namespace RallaVia.Media;

public record Component: IComponent
{
    public void Setup(IExpress app)
    {
        app.Use<Program.IControl>(new ControlV4());
        app.Use<Player.IControl>(new PlayerV4());
        app.Use<Speech.IControl>(new SpeechComponent());
    }
}
