using System.Data.Common;

namespace RallaVia;

/// <summary>
/// The playlog settings (config "PlaylogConfig") and the rows of the playlog database: a play
/// record per program or media item, the events that started or ended it, and the table usage.
/// </summary>
public record Playlog
{
    /// <summary>
    /// A missing value counts as enabled.
    /// </summary>
    public bool? Enabled { get; init; }

    /// <summary>
    /// Event rows kept before the oldest tenth is removed.
    /// </summary>
    public ulong TimedataMaxCount { get; init; } = 5000;

    public TimeSpan TimedataRecycle { get; init; } = TimeSpan.FromDays(30);

    public TimeSpan RecordRecycle { get; init; } = TimeSpan.FromDays(30);

    public record Count
    {
        public ulong page_size { get; init; }
        public ulong page_count { get; init; }
        public ulong play_logs { get; init; }
        public ulong event_data { get; init; }
    }

    public record Media
    {
        public long? length { get; init; }
    }

    public record Event(string Type, string Name)
    {
        public static readonly Event FaceDetected = new("Facematch", nameof(FaceDetected));
    }

    /// <summary>
    /// What started or ended a play record, and when; evt is the event row behind it.
    /// </summary>
    public record Reason(string trigger_by, DateTimeOffset trigger_at)
    {
        public const string ByEvent = nameof(ByEvent);
        public const string ByEventEnd = nameof(ByEventEnd);
        public const string BySchedule = nameof(BySchedule);
        public const string ByEnd = nameof(ByEnd);
        public const string ByForceEnd = nameof(ByForceEnd);
        public const string ByException = nameof(ByException);

        public Record<object>? evt { get; init; }
    }

    public record Record(string log_id)
    {
        public Reason start_reason { get; init; } = null!;
        public Reason? end_reason { get; init; }
        public string? correlation_id { get; init; }
        public ulong? prog_id { get; init; }
        public string? prog_name { get; init; }
        public ulong? proj_id { get; init; }
        public string? proj_name { get; init; }
        public int? proj_type { get; init; }
        public string? sche_exid { get; init; }
        public string? parent_id { get; init; }
        public ulong? media_id { get; init; }
        public string? media_name { get; init; }
        public int? media_type { get; init; }
        public Media? media_info { get; init; }
    }

    public record Record<V>(string id)
    {
        public DateTimeOffset at { get; init; }
        public string type { get; init; } = string.Empty;
        public string name { get; init; } = string.Empty;
        public V? data { get; init; }
    }
}

/// <summary>
/// The playlog database (service Playlog4.IControl), its queries over a time window (IContent) and
/// the recorder of play events (IElement).
/// </summary>
public interface Playlog4
{
    public interface IControl
    {
        Task<DbConnection> Conn(IContext o);
        IContent Where(DateTimeOffset from, DateTimeOffset to);
    }

    public interface IContent
    {
        Task<IEnumerable<Playlog.Record>> Record(IContext o);
    }

    public interface IElement { }
}

public record PlaylogRecorded(Playlog.Record Record);

public record PlaylogCounted(Playlog.Count Db);

public record PlaylogCleaned(long Count, string Table)
{
    public string? Reason { get; init; }
    public DateTimeOffset? To { get; init; }
}

public record PlaylogEnabled(string? Reason);

public record PlaylogDisabled(string? Reason);

public record PlaystatsWaiting(TimeSpan Wait, string Reason);

public record PlaystatsExported(DateTimeOffset Day, string File);
