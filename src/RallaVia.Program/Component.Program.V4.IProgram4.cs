/*
 * Works out, for a given instant, which schedule should play now and how long until that needs
 * checking again. List drops expired and disabled schedules, splits the rest into active and
 * pending, and ranks each group. Find takes the top of each group and returns the active schedule
 * with the time until the earliest upcoming change. BKMode builds an exclusive CMS from a JSON
 * resource embedded in the assembly.
 */
namespace RallaVia.Program;


using Tuple_ = System.ValueTuple<IProgram4.CMS.Schedule, System.TimeSpan?>;
using List_ = System.ValueTuple<System.Collections.Generic.IEnumerable<IProgram4.CMS.Schedule>, System.Collections.Generic.IEnumerable<IProgram4.CMS.Schedule>>;

internal partial record CMS : IProgram4.CMS
{
    #region Composition

    public IEnumerable<CSchedule> Schedules { get; init; }

    public IEnumerable<CProgram> Programs { get; init; }

    public Attribute? Attr { get; init; }

    #endregion


    #region ... Functions ...

    public override List_ List(DateTimeOffset dt)
    {
        var actived_schedules = new List<IProgram4.CMS.Schedule>();
        var pending_schedules = new List<IProgram4.CMS.Schedule>();

        foreach (var skd in Schedules)
        {
            if (skd.Expired(dt))
            {
                continue;
            }

            if (!skd.Enabled(dt))
            {
                continue;
            }

            if (skd.Actived(dt))
            {
                actived_schedules.Add(skd);
            }
            else
            {
                pending_schedules.Add(skd);
            }
        }

        // Active schedules are ranked by highest type id first, and pending ones by soonest
        // arrival, then lowest type id. These sorts are stable, so ties keep the StartAt order of
        // Schedules.
        return (actived_schedules.OrderByDescending(skd => skd.Schema.skditem_type_id),
                pending_schedules
                .OrderBy(skd => skd.Arrival(dt))
                .ThenBy(skd => skd.Schema.skditem_type_id));
    }


    /// <summary>
    /// Only the active schedule is returned, and it may be null; the pending one supplies just its
    /// arrival time. The span is the smaller of remain and arrival, so remain 1:15 and arrival 0:40
    /// give 0:40. When both are null, the span is the time to midnight.
    /// </summary>
    public override Tuple_ Find(DateTimeOffset dt)
    {
        var (actived_schedules, pending_schedules) = List(dt);

        var active_schedule = actived_schedules.FirstOrDefault();
        var pending_schedule = pending_schedules.FirstOrDefault();

        var remain = active_schedule?.Remain(dt);
        var arrival = pending_schedule?.Arrival(dt);

        if (remain == null && arrival == null)
        {
            return (active_schedule, (dt.Date.AddDays(1)) - dt);
        }
        if (remain != null && arrival == null)
        {
            return (active_schedule, remain);
        }
        else if (remain == null && arrival != null)
        {
            return (active_schedule, arrival);
        }
        else // if (remain != null && arrival != null)
        {
            if (remain < arrival)
            {
                return (active_schedule, remain);
            }
            else // if (remain >= arrival)
            {
                return (active_schedule, arrival);
            }
        }
    }


    public override bool? Exclusive => Attr?.Exclusive;

    #endregion


    #region ... Converter ...

    /// <summary>
    /// Both sequences are lazy, and each CSchedule looks up its program through this CMS when
    /// Schedules is enumerated, so Programs must be assigned first.
    /// </summary>
    public CMS(IProgram.Skd schema) : base(schema)
    {
        Programs = schema
            .prog_list
            .Select(prog => new CProgram(this, prog));

        Schedules = schema
            .skditem_list
            .Select(skd => new CSchedule(this, skd))
            .OrderBy(skd => skd.StartAt);
    }


    /// <summary>
    /// A missing resource, a failed text read or a failed deserialization each ends in NotAvailable
    /// with code 409.
    /// </summary>
    public static CMS? BKMode(IContext o)
    {
        if (Format.Stream(
            System.Reflection.Assembly.GetExecutingAssembly(),
            "Component.Program.Bkmode.json"
        ) is System.IO.Stream stream
            && Format.String(stream) is string text
            && Format.Deserialize2<IProgram.Skd>(text, JSON.Format) is IProgram.Skd schema)
        {
            return
            new CMS(schema)
            {
                Attr = new Attribute
                {
                    Exclusive = true,
                }
            };
        }
        else
        {
            throw new NotAvailable(o, 409, null)
            {
                Detail = "bk-mode program not found",
            };
        }
    }

    #endregion
}
