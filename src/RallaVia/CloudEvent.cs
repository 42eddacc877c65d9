namespace RallaVia;

/// <summary>
/// An event as it is handed to the On handlers: an id, the time it was raised and, in
/// CloudEvent&lt;T&gt;, its data.
/// </summary>
public record CloudEvent
{
    public readonly record struct ID(Guid Value)
    {
        public string N => Value.ToString("N");

        public override string ToString() => N;
    }

    public ID Id { get; init; } = new(Guid.NewGuid());

    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;

    public static CloudEvent<T> New<T>(T data) => new(data);
}

public record CloudEvent<T>(T Data) : CloudEvent;
