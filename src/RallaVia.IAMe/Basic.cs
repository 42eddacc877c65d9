/*
 * Authenticates Basic credentials by Base64-decoding the content into a name and password. The
 * password must equal the configured edge-device interaction code, and success yields an identity
 * with that name in the credential's domain.
 */
namespace RallaVia.IAMe;
 
using static System.Text.Encoding;
using static System.Threading.Tasks.Task;

using global::RallaVia.IAM;

using global::IAMe.Backend;
using global::RallaVia.IAM.CoreBackend;

internal partial record Authentication
{
  public record Basic(IAM IAM) : IAM.Authentication
  {
    /// <summary>
    /// Any decoding or splitting failure, such as invalid Base64 or a decoded value with no colon,
    /// is reported as a 400 format error.
    /// </summary>
    static (string, string) Credential(IContext o, string credentials)
    {
      try
      {
        return Credential(credentials);
      }
      catch
      {
        throw new InvalidFormat(o, 400)
          { Detail = $"fail to parse basic authorization", };
      }
    }

    static (string, string) Credential(string credentials)
    {
      var bytes = Convert.FromBase64String(credentials);
      var decoded = UTF8.GetString(bytes);
      var parts = decoded.Split(":");

      // Only the first two colon-separated parts are used, so "a:b:c" gives name "a" and password
      // "b".
      return (parts[0], parts[1]);
    }

    public override async Task<IAM.Identity> Identify(IContext o, IAM.Credential credential)
    {
      var (name, password) = Credential(o, credential.Content);
      var Edev = o.Get<IConfig4<IBackend4.ApiV3EdgeDevProperty>>().Find(o);

      if (string.IsNullOrEmpty(name))
        throw new Unauthorized(o, 401)
          { Detail = $"user not found", };

      if (string.IsNullOrEmpty(Edev?.interaction_code))
        throw new NotAvailable(o, 409)
          { Detail = $"not activate yet", };

      if (password != Edev?.interaction_code)
        throw new Unauthorized(o, 401)
          { Detail = $"invalid credentials", };

      return await FromResult(new Identity(IAM, name, credential.Domain));
    }
  }
}
