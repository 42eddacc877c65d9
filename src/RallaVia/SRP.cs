using static RallaVia.IBackend4;

namespace RallaVia;

/// <summary>
/// A sensor or peripheral the CMS watches (an srps entry), by name.
/// </summary>
public record SRP(string Name)
{
    public static readonly SRP PeopleVision = new("peoplecapacity");

    /// <summary>
    /// The reports of each SRP (Backend.SRPv1).
    /// </summary>
    public interface IControl
    {
        IElement Element(SRP a);
    }

    public interface IElement
    {
        public delegate Task<ApiV3EdgeDevSrpQuery> Detection(IContext o, SRP srp);

        Task Report(IContext o, ApiV3EdgeDevSrpQuery a);

        /// <summary>
        /// The status of a link at the time of event e, with a note when it failed.
        /// </summary>
        Task Report(IContext o, CloudEvent e, int status, string? note = null)
            => Report(o, new ApiV3EdgeDevSrpQuery(string.Empty) { status_id = status, update_time = e.Time.RFC3339(), note = note });
        Task Detect(IContext o, Detection a);
    }
}
