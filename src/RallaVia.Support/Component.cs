/*
 * Registers the VisionSense and PeopleVision controls that the rest of the application resolves.
 */
namespace RallaVia.Support;

public record Component : IComponent
{
  public void Setup(IExpress app)
  {
    app.Use<VisionSense.IControl>(new VisionSenseV1());
    app.Use<PeopleVision.IControl>(new PeopleVisionV1());
  }
}
