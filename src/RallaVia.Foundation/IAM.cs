/*
 * Keeps two registries, one of authentication handlers keyed by credential type and one of
 * authorization handlers keyed by action name, with both keys lowercased so lookups ignore case.
 * Identify runs the handler for the credential's type, emits SecurityIdentified and wraps the
 * resulting approval in an Identity that keeps a reference back to this registry.
 * Identity.Determine looks up the action's handler in that registry only when it is called, so
 * handlers registered after identification still apply. Unknown types or actions get handlers that
 * throw 401 or 403 when invoked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Security = RallaVia.Security;
namespace RallaVia.Foundation;

internal record IAM : Security.IAM, IComponent
{
    /// <summary>
    /// Holds one handler per lowercased action name; registering the same name again replaces the
    /// earlier handler.
    /// </summary>
    readonly Dictionary<string, Authorization<Task>>
        Az = new();

    readonly Dictionary<string, Authentication>
        An = new();

    public IAM() { }

    public void
    Authenticate(String type, Authentication determine)
    {
        var t = type.ToLower();
        // Removing before adding makes registration an overwrite, since calling Add with an
        // existing key would throw.
        An.Remove(t); An.Add(t, determine);
    }
    public Authentication
    Authenticate(String type)
    {
        // A missing type does not fail here: the returned handler throws 401 only when Identify
        // invokes it.
        if(An.TryGetValue(type.ToLower(), out var v)) return v;
        else return (x, y)=>
                    { throw new Unauthorized(x, 401, default).WithDetail("authentication type not supported");};
    }

    public void
    Authorize(WebAPI action, Authorization<Task> determine)
              => Authorize(action.Name, determine);
    public void
    Authorize(WebAPI action, Authorization determine)
              => Authorize(action.Name, determine);
    /// <summary>
    /// The empty handler never throws, so this registers the action as allowed for every identity.
    /// </summary>
    public void
    Authorize(WebAPI action)
              => Authorize(action.Name, (x, op)=> { });
    public void
    Authorize(WebRPC action)
              => Authorize(action.Name, (x, op)=> { });
    public void
    Authorize(String action, Authorization<Task> determine)
    {
        var a = action.ToLower();
        Az.Remove(a); Az.Add(a, determine);
    }
    /// <summary>
    /// Adapts a synchronous handler by running it and then returning an already completed task, so
    /// both kinds sit in the same registry.
    /// </summary>
    public void
    Authorize(String action, Authorization determine)
              => Authorize(action, (o, a)=> { determine(o,a); return Task.CompletedTask; });
    public Authorization<Task>
    Authorize(String action)
    {
        // Unknown actions resolve to a handler that rejects with 403 when invoked.
        if(Az.TryGetValue(action.ToLower(), out var v)) return v;
        else return (x, op)=> throw new Forbidden(x, 403, default).WithDetail("action not supported");
    }

    public async Task<Security.Identity>
    Identify(IContext o, Security.Credential cred)
    {
        // If the handler throws, the exception propagates before Emit, so SecurityIdentified is
        // raised only for successful approvals.
        var approval = await Authenticate(cred.Type)(o, cred);
        o.Emit(new SecurityIdentified(approval));
        return new Identity(this, approval);
    }

    public void
    Setup(IExpress app)
    {
        Authenticate("localhost", Approval.LOCALHOST);
        Authenticate("access", Approval.ACCESS);
        Authenticate("basic", Approval.BASIC);
    }

    private record Credential
    {
        public static (String Id, String Password)
        BASIC(IContext o, String credentials)
        {
            try
            {
                // Any parse failure, such as invalid base64 or a missing colon, is rethrown as a
                // 400.
                return BASIC(credentials);
            }
            catch
            {
                throw new InvalidFormat(o, 400).WithDetail("fail to parse basic authorization");
            }
        }

        public static (String Id, String Password)
        BASIC(String credentials)
        {
            var c = Convert.FromBase64String(credentials);
            // Splitting into at most two parts keeps colons inside the password, so "bob:a:b"
            // gives ("bob", "a:b"); input with no colon leaves one part and the index on the next
            // line throws.
            var s = System.Text.Encoding.UTF8.GetString(c).Split(':', 2);
            return (s[0], s[1]);
        }
    }

    private record Operation(String Action)
        : Security.Operation(Action);

    private record Approval(String Id, Security.Credential Cred)
        : Security.Approval(Id, Cred)
    {
        public static async Task<Security.Approval>
        LOCALHOST(IContext o, Security.Credential cred)
        {
            var ep = cred.Domain;
            if(!System.Net.IPEndPoint.TryParse(ep ?? String.Empty, out var addr))
                throw new Forbidden(o, 403).WithDetail("only localhost is allowed");
            else if(!System.Net.IPAddress.IsLoopback(addr.Address))
                throw new Forbidden(o, 403).WithDetail("only localhost is allowed");

            return await Task.FromResult(new Approval("localhost", cred));
        }

        public static async Task<Security.Approval>
        ACCESS(IContext o, Security.Credential cred)
        {
            // A var pattern matches even null, so this block always runs; a null property makes
            // interaction_code null and the request fails with 409.
            if(o.Cfg<IBackend4.ApiV3EdgeDevProperty>().Find(o) is var prop)
            {
                if(String.IsNullOrEmpty(prop?.interaction_code))
                    throw new NotAvailable(o, 409).WithDetail("not activate yet");
            }

            // The credential content must equal the configured interaction_code exactly.
            if(cred.Content != prop?.interaction_code)
                throw new Unauthorized(o, 401).WithDetail("secret mismatch");

            return await Task.FromResult(new Approval("access", cred));
        }

        public static async Task<Security.Approval>
        APIKEY(IContext o, Security.Credential cred)
        {
            return await ACCESS(o, cred);
        }

        public static async Task<Security.Approval>
        BASIC(IContext o, Security.Credential cred)
        {
            // Parsing runs first, so a malformed header gets 400 before any configuration check.
            var (user, passwd) = Credential.BASIC(o, cred.Content);

            if(o.Cfg<IBackend4.ApiV3EdgeDevProperty>().Find(o) is var prop)
            {
                // Checks run in order: empty user gives 401, a missing activation code gives 409,
                // and a wrong password gives 401.
                if(String.IsNullOrEmpty(user))
                    throw new Unauthorized(o, 401).WithDetail("user not found");
                if(String.IsNullOrEmpty(prop?.interaction_code))
                    throw new NotAvailable(o, 409).WithDetail("not activate yet");
                if(passwd != prop?.interaction_code)
                    throw new Unauthorized(o, 401).WithDetail("secret mismatch");
            }
            return await Task.FromResult(new Approval(user??String.Empty, cred));
        }

        public static async Task<Security.Approval>
        MUTEX(IContext o, Security.Credential cred)
        {
            // Adds a check to the localhost rule: a named mutex called cred.Content must already
            // exist, and the opened handle is disposed at once, so only its existence counts.
            var ep = cred.Domain;
            if(!System.Net.IPEndPoint.TryParse(ep ?? String.Empty, out var addr))
                throw new Forbidden(o, 403).WithDetail("only localhost is allowed");
            else if(!System.Net.IPAddress.IsLoopback(addr.Address))
                throw new Forbidden(o, 403).WithDetail("only localhost is allowed");
            else if(!System.Threading.Mutex.TryOpenExisting(cred.Content, out var mtx))
                throw new Forbidden(o, 403).WithDetail("secret mismatch");
            else mtx.Dispose();

            return await Task.FromResult(new Approval(cred.Content, cred));
        }
    }

    private record Identity(
        Security.IAM IAM,
        Security.Approval Approval
        ): Security.Identity(Approval)
    {
        public override async Task
        Determine(IContext o, Security.Operation op)
        {
            // The handler receives this identity together with the operation, and
            // SecurityAuthorized is emitted only if it completes without throwing.
            await IAM.Authorize(op.Action)(o, (this, op));
            o.Emit(new SecurityAuthorized());
        }

        public override async Task
        Determine(IContext o, WebRPC action)
        => await Determine(o, action.Name);

        public override async Task
        Determine(IContext o, WebAPI action)
        => await Determine(o, action.Name);

        /// <summary>
        /// Both overloads above go through the action name to this overload, so each check goes
        /// through an Operation.
        /// </summary>
        public override async Task
        Determine(IContext o, String action)
        => await Determine(o, new Operation(action));
    }
}
