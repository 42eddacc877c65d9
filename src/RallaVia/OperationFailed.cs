namespace RallaVia;

/// <summary>
/// A failure with the fields of a problem-details reply: Status, Title, Detail, Instance, and the
/// Reason and Retrydelay that callers act on.
/// </summary>
public class OperationFailed : Exception
{
    /// <summary>
    /// Title stays null when not given, even though Message then starts with "OperationFailed".
    /// Subclasses pass their own name as the title instead.
    /// </summary>
    public OperationFailed(IContext o, int statusCode = 500, string? title = null, Exception? inner = null)
        : base(title ?? "OperationFailed", inner)
    {
        Context = o;
        Status = statusCode;
        Title = title;
    }

    public OperationFailed(IContext o, int statusCode, Exception inner)
        : this(o, statusCode, inner.Message, inner) { }

    public OperationFailed(IContext o, System.Net.HttpStatusCode status) : this(o, (int)status) { }

    public IContext Context { get; }
    public int Status { get; set; }
    public string? Title { get; set; }
    public string? Detail { get; set; }
    public string? Instance { get; set; }
    public object? Reason { get; set; }
    public TimeSpan? Retrydelay { get; set; }
    /// <summary>
    /// Defaults to the runtime class name, such as "Unreachable"; a set value overrides it.
    /// </summary>
    public string Type { get => type ?? GetType().Name; set => type = value; }
    string? type;

    /// <summary>
    /// Returns the same instance for chaining; passing null clears Detail.
    /// </summary>
    public OperationFailed WithDetail(string? detail = null)
    {
        Detail = detail;
        return this;
    }

    /// <summary>
    /// For example, title "NotAvailable" with Detail "IFoo is not registered" gives "NotAvailable:
    /// IFoo is not registered".
    /// </summary>
    public override string Message => Detail is null ? base.Message : $"{base.Message}: {Detail}";

    /// <summary>
    /// For example, "NotAvailable(404) NotAvailable: IFoo is not registered", followed by " &lt;- "
    /// and the inner exception when there is one.
    /// </summary>
    public override string ToString() => $"{Type}({Status}) {Message}" + (InnerException is null ? "" : $" <- {InnerException}");
}

public class NotFound(IContext o, int statusCode = 404, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(NotFound), inner);

public class InvalidFormat(IContext o, int statusCode = 400, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(InvalidFormat), inner);

/// <summary>
/// Same default status as NotFound, so only the type tells them apart.
/// </summary>
public class NotAvailable(IContext o, int statusCode = 404, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(NotAvailable), inner);

public class Forbidden(IContext o, int statusCode = 403, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(Forbidden), inner);

public class Unauthorized(IContext o, int statusCode = 401, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(Unauthorized), inner);

/// <summary>
/// 102 is a 1xx status, so a caller sorting by range sees neither a client nor a server error.
/// </summary>
public class NotReady(IContext o, int statusCode = 102, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(NotReady), inner);

public class NotSupported(IContext o, int statusCode = 501, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(NotSupported), inner);

public class Unreachable(IContext o, int statusCode = 503, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(Unreachable), inner);

public class Expired(IContext o, int statusCode = 410, string? title = null, Exception? inner = null)
    : OperationFailed(o, statusCode, title ?? nameof(Expired), inner);
