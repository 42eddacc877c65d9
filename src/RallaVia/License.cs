namespace RallaVia;

/// <summary>
/// A licence certificate as read from a licence file or issued for a trial; Sign holds it with its
/// keyed-hash signature, IElement a certificate checked on this machine, IControl the licence
/// control (activation by key, file or trial, and the Premise-mode wait).
/// </summary>
public partial record License
{
    public DateTimeOffset Generated { get; init; }
    public DateTimeOffset? ValidEnd { get; init; }
    public uint ValidDays { get; init; }
    public string ProductID { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string ProductType { get; init; } = string.Empty;
    public string ProductClientNum { get; init; } = string.Empty;
    public string? Issuer { get; init; }

    /// <summary>
    /// A certificate this app issued itself (the trial) rather than the licence server.
    /// </summary>
    public bool Trial => Issuer == Field.Issuer.APP.Value;

    public record Sign(string Signature, License Certificate);

    public record Code
    {
        public string Part1 { get; init; } = string.Empty;
        public string Part2 { get; init; } = string.Empty;
        public string Part3 { get; init; } = string.Empty;
        public string Part4 { get; init; } = string.Empty;
    }

    public enum Kind { Trial }

    /// <summary>
    /// The product node of a licence file.
    /// </summary>
    public record Node(string Name)
    {
        public static readonly Node Custom_RallaVia_v3 = new(nameof(Custom_RallaVia_v3));
        public static readonly Node Custom_IMM = new(nameof(Custom_IMM));
    }

    public record Field(string Value)
    {
        public record Product(string Value) : Field(Value)
        {
            public const string Trial = nameof(Trial);
            public static readonly Product Standard = new(nameof(Standard));
            public static readonly Product Pro = new(nameof(Pro));
        }

        public record Type(string Value) : Field(Value)
        {
            public static readonly Type Client = new(nameof(Client));
        }

        public record Issuer(string Value) : Field(Value)
        {
            public static readonly Issuer APP = new(nameof(APP));
            public static readonly Issuer ADV = new(nameof(ADV));
        }
    }

    public interface IElement
    {
        License Content { get; }
        OperationFailed? Valid(IContext o);
    }

    public partial interface IControl
    {
        bool Activated { get; }
        Task Validate(IContext o);
        Task Activate(IContext o, string text);
        Task Activate(IContext o, Kind kind);
        Task Activate(IContext o, Uri file);
    }
}

public record LicenseActivated(License.IElement Cert);

public record LicenseExpired(License.IElement Cert)
{
    /// <summary>
    /// Why the certificate was refused, when it was not its end date.
    /// </summary>
    public string? Crack { get; init; }
}

public record LicenseExpiring(License.IElement Cert, TimeSpan Left);

public record LicenseCracked(License.IElement Cert, string Reason);

public record LicensePostponed(DateTimeOffset Deadline);

public record LicenseRequired();

public record LicenseGenerated(string Product)
{
    public DateTimeOffset? End { get; init; }
}

public record LicenseImported(byte[] Content);

public record LicenseRetrieved(License.Code Code, byte[] Content);
