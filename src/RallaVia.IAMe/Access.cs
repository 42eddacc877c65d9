/*
 * Authenticates a caller by comparing the raw credential content with the interaction code in the
 * configured edge-device property. If no code is configured it fails with 409, and a mismatch
 * fails with 401. Success yields the fixed identity "access" in the credential's domain.
 */
namespace RallaVia.IAMe;

using static System.Threading.Tasks.Task;

using global::RallaVia.IAM;

using global::IAMe.Backend;

using global::RallaVia.IAM.CoreBackend;

internal partial record Authentication
{
  public record Access(IAM IAM) : IAM.Authentication
  {
    public override async Task<IAM.Identity> Identify(IContext o, IAM.Credential credential)
    {
      var Edev = o.Get<IConfig4<IBackend4.ApiV3EdgeDevProperty>>().Find(o);
      if (string.IsNullOrEmpty(Edev?.interaction_code))
        throw new NotAvailable(o, 409)
          { Detail = $"not activate yet", };

      if (credential.Content != Edev?.interaction_code)
        throw new Unauthorized(o, 401)
          { Detail = $"invalid credentials", };

      return await FromResult(new Identity(IAM, "access", credential.Domain));
    }
  }
}
