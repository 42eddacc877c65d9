using System.Text.Json.Serialization;

namespace RallaVia;

/// <summary>
/// The replies the video-analytics servers (face match, object VA, people count) share: their
/// login, server info, source list and status reply. Each product's interface extends this one,
/// so IFacematch.Reply, IObjectVA.ApiUserWebLoginReply and the like name these records.
/// </summary>
public interface IVideoAnalytics
{
    public record ApiUserWebLoginReply
    {
        public string? sessionId { get; init; }
        [JsonIgnore]
        public SSO? SSO { get; init; }

        public ApiUserWebLoginReply() { }
        public ApiUserWebLoginReply(SSO sso) => SSO = sso;
    }

    public record ApiServerInfoReply
    {
        public string? text { get; set; }
    }

    public record ApiSourceAllReply
    {
        public bool? result { get; init; }
        public string? message { get; init; }
        public IEnumerable<Source> content { get; init; } = [];
    }

    public record Source
    {
        public string? objectId { get; init; }
        public string? name { get; init; }
    }

    /// <summary>
    /// A status reply of the server; a face message and a detection carry the same two fields.
    /// </summary>
    public record Reply
    {
        public int? statusCode { get; init; }
        public string? message { get; init; }
    }
}
