/*
 * Accepts a caller only when the credential's domain is a loopback endpoint, and identifies it as
 * the fixed user "localhost".
 */
namespace RallaVia.IAMe;

using System.Net;

using global::RallaVia.IAM;
using static System.Threading.Tasks.Task;

internal partial record Authentication
{
  public record Localhost(IAM IAM) : IAM.Authentication
  {
    public override async Task<IAM.Identity> Identify(IContext o, IAM.Credential credential)
    {
      if (!IPEndPoint.TryParse(credential.Domain, out var ip))
        throw new Forbidden(o, 403)
          { Detail = $"only localhost is allowed", };

      if (!IPAddress.IsLoopback(ip.Address))
        throw new Forbidden(o, 403)
          { Detail = $"only localhost is allowed", };

      return await FromResult(new Identity(IAM, "localhost", credential.Domain));
    }
  }
}
