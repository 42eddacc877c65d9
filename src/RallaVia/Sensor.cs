namespace RallaVia;

/// <summary>
/// Sensor values: what a sensor output reads (Value), a set of values evaluated together
/// (Batch), a point a program accepts (IPoint), the cache of latest values (ICache) and the local
/// web routes that feed them.
/// </summary>
public interface Sensor
{
    public static readonly WebAPI DeleteSensors = new(nameof(DeleteSensors), "/api/v3/sensors");
    public static readonly WebAPI UpdateSensors = new(nameof(UpdateSensors), "/api/v3/sensors");
    public static readonly WebAPI SelectSensors = new(nameof(SelectSensors), "/api/v3/sensors");
    public static readonly WebRPC SelectSensorsRPC = new(nameof(SelectSensorsRPC), "/rpc/v3/sensors");

    public record Value(string Sensor, string Output, object Data)
    {
        public DateTimeOffset At { get; init; } = DateTimeOffset.Now;

        public T Format<T>(Func<string?, T> cb) => cb(Data?.ToString());
    }

    public record Batch(string Id, IEnumerable<Value> List);

    /// <summary>
    /// The sensor a point reads.
    /// </summary>
    public record Source(string Name);

    public enum Format { None = 0, String = 1, Number = 2, Array = 3 }

    public record Point(Source Sensor, Format Type, string Name)
    {
        public Point(Source Sensor, string Name) : this(Sensor, Format.None, Name) { }
    }

    public interface IPoint
    {
        string Key { get; }
        Point Self { get; }
        bool Hit(Value data);
    }

    public interface ICache
    {
        void Update(IContext o, IEnumerable<Value> list);
        void Reset(IContext o, IEnumerable<Value> list);
        void Clear(IContext o);
        string Text(IProgram.Skd.Interaction.Arguments a);
        object Find(IProgram.Skd.Block.Variable a);
        IEnumerable<Value> Get();
    }
}
