using static RallaVia.IBackend4;

namespace RallaVia;

/// <summary>
/// A sensor or peripheral the CMS watches (an srps entry), by name.
/// </summary>
public record SRP(string Name)
{
    public static readonly SRP PeopleVision = new("peoplecapacity");

    /// <summary>
    /// The reports of each SRP (006 Backend.SRPv1).
    /// </summary>
    public interface IControl
    {
        IElement Element(SRP a);
    }

    public interface IElement
    {
        public delegate Task<ApiV3EdgeDevSrpQuery> Detection(IContext o, SRP srp);

        Task Report(IContext o, ApiV3EdgeDevSrpQuery a);
        Task Detect(IContext o, Detection a);
    }
}
