namespace RallaVia;

/// <summary>
/// The health counters the player reports (service Health.ICounter): each a name and its current
/// value.
/// </summary>
public interface Health
{
    public interface ICounter<V>
    {
        string Name { get; }
        V Value { get; }
    }

    public interface ICounter
    {
        ICounter<object> PrivateMemorySizeTop5 { get; }
        ICounter<object> CurrentPrivateWorkingSet { get; }
        ICounter<object> CurrentCPU { get; }
    }
}

public record HealthReported(object Value);
