namespace RallaVia;

/// <summary>
/// Answers UDP discovery probes: each probe type has its handlers, whose replies go back to the
/// sender as JSON.
/// </summary>
public interface IDiscover
{
    public delegate Task<Reply> Handler(IContext o, Probe probe);

    void Search(string type, Handler cb);

    /// <summary>
    /// The stored setting "DiscoverConfig".
    /// </summary>
    public record Model
    {
        public ushort ListenPort { get; init; } = 10051;
        public bool? Enable { get; init; } = true;
    }

    public record Probe
    {
        public string? type { get; init; }
    }

    public record Reply
    {
        public string? service_version { get; init; }
        public string? service_type { get; init; }
        public string? service_uuid { get; init; }
        public string? service_fqdn { get; init; }
        public string? service_host { get; init; }
        public ushort? service_port { get; init; }
    }
}
