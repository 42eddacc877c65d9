/*
 * Turns a schedule schema into queryable objects: SourceV4 builds media, programs and schedule
 * items, and ScheduleV4 answers, for a given moment, whether an item is expired, enabled that day
 * or active at that time, and how long until it starts or ends. Find sorts the schedules into
 * active and pending lists, then returns the top active one with the time until the next change.
 * Programs are bound to the source in one pass, then bound alone and evaluated in a second pass.
 */
using static RallaVia.IProgram;

using System.Runtime.CompilerServices;

namespace RallaVia.Media;

using Interaction;
internal record ScheduleV4 : Program.ISchedule
{
  #region Primitive

  /// <summary>
  /// Missing start values become MaxValue sentinels, which StartAt maps to null and Arrival treats
  /// as no start, while missing end values stay null.
  /// </summary>
  public ScheduleV4(IProgram.Skd.Schedule Schema, Program.IElement Elem)
  {
    this.Schema = Schema;
    this.Elem = Elem;
    Type = (Program.SkdItem)Schema.skditem_type_id;
    StartDate = Format.Datetime(Schema.start_date) ?? DateTime.MaxValue;
    StartTime = Format.Timeval(Schema.start_time) ?? TimeSpan.MaxValue;
    EndDate = Schema.end_date is { } e ? Format.Datetime(e) : (DateTime?)default;
    EndTime = Schema.end_time is { } d ? Format.Timeval(d) : (TimeSpan?)default;
  }
  #endregion
  #region const

  public IProgram.Skd.Schedule Schema { get; init; }
  public Program.IElement Elem { get; init; }
  #endregion
  #region Method

  /// <summary>
  /// A midnight end time makes the end date itself expired, and any other end time expires only
  /// after that date. For example, with end date the 5th, 00:00 expires on the 5th and 18:00
  /// expires on the 6th. Without an end date the item never expires.
  /// </summary>
  public bool Expired(DateTimeOffset dt) =>
    EndDate is { } date &&
    (EndTime is { } time && time == TimeSpan.Zero ? dt.Date >= date : dt.Date > date);
  /// <summary>
  /// Only Weekend, Weekdays and SpecificDay filter by weekday, and every other type passes,
  /// including unknown values. All items must also be on or after the start date.
  /// </summary>
  public bool Enabled(DateTimeOffset dt) =>
    Type switch
    {
      Program.SkdItem.Everyday
      or Program.SkdItem.DailyWholeMonth
      or Program.SkdItem.DateRange
      or Program.SkdItem.Once => true,
      Program.SkdItem.Weekend => dt.DayOfWeek switch
      {
        DayOfWeek.Saturday or DayOfWeek.Sunday => true,
        _ => false
      },
      Program.SkdItem.Weekdays => dt.DayOfWeek switch
      {
        DayOfWeek.Sunday or DayOfWeek.Saturday => false,
        _ => true
      },
      Program.SkdItem.SpecificDay => Schema.dow == dt.DayOfWeek,
      Program.SkdItem.SpecificDayWholeMonth => true,
      Program.SkdItem.Undecided => true,
      _ => true
    } &&
    dt.Date >= StartDate;
  /// <summary>
  /// A missing or midnight end time removes the upper bound. The start check still applies, so a
  /// MaxValue start time is never active.
  /// </summary>
  public bool Actived(DateTimeOffset dt) =>
    !EndTime.HasValue ||
    EndTime.Value == TimeSpan.Zero || dt.TimeOfDay < EndTime ?
    dt.TimeOfDay >= StartTime : false;
  /// <summary>
  /// If today's start has already passed, or there is no start time (TimeSpan.MaxValue), this is
  /// the time until midnight. For example, at 22:00 with an 08:00 start it gives 2h.
  /// </summary>
  public TimeSpan? Arrival(DateTimeOffset dt) =>
    StartTime > dt.TimeOfDay && StartTime != TimeSpan.MaxValue ?
    StartTime - dt.TimeOfDay :
    dt.Date.AddDays(1) - dt;

  /// <summary>
  /// Null means the item runs to the end of the day. For example, an 18:00 end at 15:30 gives
  /// 2h30m.
  /// </summary>
  public TimeSpan? Remain(DateTimeOffset dt) =>
    EndTime is not { } time ? (TimeSpan?)default :
    time == TimeSpan.Zero ? default :
    EndTime - dt.TimeOfDay;

  
  #endregion
  #region Func

  /// <summary>
  /// Sorting by this puts items without a start first, because null orders before any value.
  /// </summary>
  public DateTimeOffset? StartAt =>
    StartDate == DateTime.MaxValue || StartTime == TimeSpan.MaxValue ? null :
    new DateTimeOffset(StartDate).Add(StartTime);


  /// <summary>
  /// With no end time, the end date at midnight is used.
  /// </summary>
  public DateTimeOffset? EndAt =>
    EndDate is not { } date ?
    (DateTimeOffset?)null :
    EndTime is { } time ?
    new DateTimeOffset(date).Add(time) :
    (DateTimeOffset?)date;

  #endregion

  private readonly Program.SkdItem Type;
  private readonly DateTime StartDate;
  private readonly TimeSpan StartTime;
  private readonly DateTime? EndDate;
  private readonly TimeSpan? EndTime;
}
internal record SourceV4 : Program.ISource
{
  #region Primitive

  public SourceV4(IProgram.Skd Schema)
  {
    this.Schema = Schema;
    schedules = Enumerable.Empty<ScheduleV4>();
    programs = Enumerable.Empty<ProgramV4>();
    medias = Enumerable.Empty<MediaV4>();
    // Records when the source was created.
    DateTime = DateTimeOffset.Now;
  }
  public SourceV4(IContext o, IProgram.Skd schema) : this(schema)
  {
    var ctl = o.Get<IControl>()!;
    medias = schema.media_list.Select(m => new MediaV4(o, m)).ToList();
    // Programs are ordered by type id, so later loops visit them in that order.
    programs = schema.prog_list
      .OrderBy(p => p.prog_type_id)
      .Select(p => new ProgramV4(p, this)).ToList();
    foreach (var prog in programs)
      prog.Bind(o, this);

    foreach (var prog in programs)
    {
      prog.Bind(o);
      prog.Evaluations = ctl.Evaluation(prog);
      // Keeps only the first point for each key across all evaluations.
      prog.Acceptable = prog.Evaluations.SelectMany(eval => eval.Pts).DistinctBy(pt => pt.Key);
    }

    var sprogram = programs.Where(prog =>
      prog.Type == Program.Type.Subtitle ||
      prog.Type == Program.Type.Scroll);

    // Silent programs take on the points of every Subtitle and Scroll program. On a key clash
    // their own point wins, because it comes first.
    if (sprogram.Any())
    {
      var sub = sprogram.SelectMany(sub => sub.Acceptable);
      foreach (var sl in programs.Where(prog => prog.Type == Program.Type.Silent))
      {
        var ls = sl.Acceptable.ToList();
        ls.AddRange(sub);
        sl.Acceptable = ls.DistinctBy(pt => pt.Key);
      }
    }

    // Drops schedule items whose prog_id matches no program, then sorts the rest by StartAt.
    schedules = schema.skditem_list.Select(skd =>
    {
      var prog = programs.FirstOrDefault(p => p.Schema.id == skd.prog_id);
      return prog is null ? null : new ScheduleV4(skd, prog);
    }).Where(sche => sche is not null).OrderBy(sche => sche?.StartAt).Cast<ScheduleV4>().ToList();


  }

  #endregion

  public IProgram.Skd Schema { get; init; }
  public bool? Exclusive { get; init; }

  #region Method

  /// <summary>
  /// Active items come out highest type id first. Pending items come out soonest arrival first,
  /// then lowest type id.
  /// </summary>
  private (IEnumerable<Program.ISchedule>, IEnumerable<Program.ISchedule>)
    List(DateTimeOffset dt)
  {
    var scheduled = new List<Program.ISchedule>();
    var scheduling = new List<Program.ISchedule>();
    foreach (var i in schedules)
      if (i.Expired(dt) is false && i.Enabled(dt) is true)
        if (i.Actived(dt))
          scheduled.Add(i);
        else scheduling.Add(i);
    return (
      scheduled.OrderByDescending(skd => skd.Schema.skditem_type_id),
      scheduling
      .OrderBy(skd => skd.Arrival(dt))
      .ThenBy(skd => skd.Schema.skditem_type_id));
  }
  public (Program.ISchedule?, TimeSpan?) Find(DateTimeOffset dt)
  {
    var (scheduled, scheduling) = List(dt);
    Program.ISchedule?
      first_scheduled = scheduled.FirstOrDefault(),
      first_scheduling = scheduling.FirstOrDefault();
    TimeSpan?
      remain = first_scheduled?.Remain(dt),
      arrival = first_scheduling?.Arrival(dt);

    // Gives the smaller of the remaining time and the next arrival, falling back to midnight. For
    // example, 2h remaining against a 30m arrival gives 30m, and a tie gives the arrival. The
    // schedule returned is always the first active one, which may be null.
    return (remain, arrival) switch
    {
      (null, null) => (first_scheduled, dt.Date.AddDays(1) - dt),
      ({ } _, null) => (first_scheduled, remain),
      (null, { } _) => (first_scheduled, arrival),
      ({ } r, { } a) =>
        r < a ? (first_scheduled, remain) : (first_scheduled, arrival),
    };
  }

  public IEnumerable<Program.IElement> List() => programs;

  public Program.IElement? Element(ulong? id) =>
    id is not { } i ? null :
    programs.FirstOrDefault(p => p.Schema.id == i);

  /// <summary>
  /// Compares against the id's string form.
  /// </summary>
  public Program.IMedia? Media(string id) =>
    string.IsNullOrEmpty(id) ? null :
    medias.FirstOrDefault(m => m.Schema.id.ToString() == id);
  public Program.IMedia? Media(ulong? id) =>
    id is not { } i ? null :
    medias.FirstOrDefault(m => m.Schema.id == i);
  #endregion
  public DateTimeOffset DateTime { get; }

  private readonly IEnumerable<ScheduleV4> schedules;
  private readonly IEnumerable<ProgramV4> programs;
  private readonly IEnumerable<MediaV4> medias;
}
