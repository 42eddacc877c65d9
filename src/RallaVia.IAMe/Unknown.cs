/*
 * Handles an unrecognised authentication type: every identification attempt throws a 401 whose
 * reason carries the requested type name.
 */
namespace RallaVia.IAMe;

using global::RallaVia.IAM;

internal partial record Authentication
{
  public record Unknown(string Type) : IAM.Authentication
  {
    public override Task<IAM.Identity> Identify(IContext o, IAM.Credential credential)
    {
      throw new Unauthorized(o, 401)
        {
          Detail = $"unknown authentication method",
          Reason = new { Type, },
        };
    }
  }
}
