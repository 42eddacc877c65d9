namespace RallaVia;

/// <summary>
/// Who may call the local web API (service Security.IAM): an Authentication per credential type
/// approves a caller, an Authorization per action lets the identified caller act or throws.
/// </summary>
public interface Security
{
    public interface IAM
    {
        void Authorize(WebAPI action);
        void Authorize(WebRPC action);
        void Authorize(string action, Authorization determine);

        /// <summary>
        /// The rule of an action; one with no rule is denied (Forbidden).
        /// </summary>
        Authorization<Task> Authorize(string action);

        Task<Identity> Identify(IContext o, Credential cred);
    }

    /// <summary>
    /// Type is the scheme ("localhost", "access", "basic"), Domain the caller's address.
    /// </summary>
    public record Credential(string Type, string Content, string? Domain);

    public record Approval(string Id, Credential Cred);

    public record Operation(string Action);

    /// <summary>
    /// An approved caller; Determine throws when it may not do the action.
    /// </summary>
    public abstract record Identity(Approval Approval)
    {
        public abstract Task Determine(IContext o, Operation op);
        public abstract Task Determine(IContext o, WebRPC action);
        public abstract Task Determine(IContext o, WebAPI action);
        public abstract Task Determine(IContext o, string action);
    }
}

public delegate T Authorization<T>(IContext o, (Security.Identity Identity, Security.Operation Operation) op);
public delegate void Authorization(IContext o, (Security.Identity Identity, Security.Operation Operation) op);
public delegate Task<Security.Approval> Authentication(IContext o, Security.Credential cred);

/// <summary>
/// A route of the local web API: Name is its action for Security.IAM, Path its pattern.
/// </summary>
public record WebAPI(string Name, string Path);

/// <summary>
/// A route called with its arguments in the query string: Name is its action, Path its pattern.
/// </summary>
public record WebRPC(string Name, string Path);
