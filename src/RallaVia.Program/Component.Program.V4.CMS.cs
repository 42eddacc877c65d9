/*
 * Turns a parsed schedule document into schedule and program records that answer time questions
 * about a given instant. Each CSchedule parses its date and time strings once and links to the
 * CProgram whose id matches its prog_id, found through the owning CMS. The CMS listing code calls
 * Expired, Enabled and Actived to drop and sort schedules, then Arrival and Remain to time the
 * next change. An end time of zero is read as running to the end of the day.
 */
namespace RallaVia.Program;


internal partial record CMS
{
    /// <summary>
    /// Optional flags attached to a CMS; Exclusive stays null unless set, as the bk-mode path sets
    /// it to true.
    /// </summary>
    public record Attribute
    {
        #region Composition

        public bool? Exclusive { get; init; }

        #endregion
    }


    /// <summary>
    /// CMS schedule.
    /// </summary>
    public record CSchedule : IProgram4.CMS.Schedule
    {
        #region Composition

        public DateTime StartDate { get; init; }

        public TimeSpan StartTime { get; init; }

        public DateTime? EndDate { get; init; }

        public TimeSpan? EndTime { get; init; }


        public CProgram CProgram { get; init; }

        #endregion


        #region ... Functions ...

        /// <summary>
        /// Compares dates only and ignores time of day, and with no end date the schedule never
        /// expires. A zero end time makes day D, the end date itself, count as expired. Any other
        /// end time expires the schedule only from the day after D.
        /// </summary>
        public override bool Expired(DateTimeOffset dt) // 결과가 짧은 조건 부터 검사.
        {
            if (EndDate is null) return false;

            if (EndTime is TimeSpan ts && ts == TimeSpan.Zero)
            {
                // 23:59:59 and behind. user experience is weird.
                return dt.Date >= EndDate;
            }
            else
            {
                return dt.Date > EndDate;
            }
        }

        public override bool Enabled(DateTimeOffset dt)
        {
            // Each item type filters by day: Weekend and Weekday reject by day of week, and
            // Specific days rejects any day but Schema.dow. The other types, unknown ids included,
            // fall through, and every accepted case still needs the start date to have been
            // reached.
            switch (Schema.skditem_type_id)
            {
                case 7: // "Everyday":
                    // ignore CFlag this case.
                    break;
                case 6: // "Weekend":
                    switch (dt.DayOfWeek)
                    {
                        case DayOfWeek.Sunday: case DayOfWeek.Saturday: break;
                        default: return false;
                    }
                    break;
                case 5: // "Weekday":
                    switch (dt.DayOfWeek)
                    {
                        case DayOfWeek.Sunday or DayOfWeek.Saturday: return false;
                    }
                    break;
                case 4:
                    break;
                case 3: // "What day/Specific days":    // no recurrence
                    if (Schema.dow != dt.DayOfWeek) return false;
                    break;
                case 2: // "Period/Specific period":    // no recurrence
                    break;
                case 1: // "(Timeslot) Scheduled date": // Timeslot in CSchedule.Schedule, else this case
                    break;
                case 0: // "None":
                    break;
            }

            return dt.Date >= StartDate;
        }

        /// <summary>
        /// Checks only the time of day, not the date. A zero end time keeps the window open until
        /// midnight, so a 22:00–00:00 schedule counts as active from 22:00 on.
        /// </summary>
        public override bool Actived(DateTimeOffset dt)
        {
            if (EndTime is TimeSpan ts && ts != TimeSpan.Zero)
            {
                if (dt.TimeOfDay >= EndTime) return false;
            }

            return dt.TimeOfDay >= StartTime;
        }

        /// <summary>
        /// Returns the time until the start time if it is still ahead today, otherwise the time
        /// until the next midnight. Start 09:00 at 07:30 gives 1:30, and at 10:00 it gives 14:00.
        /// </summary>
        public override TimeSpan? Arrival(DateTimeOffset dt)
        {
            if (StartTime > dt.TimeOfDay)
            {
                return StartTime - dt.TimeOfDay;
            }

            return (dt.Date.AddDays(1)) - dt;
        }

        /// <summary>
        /// Null means there is no end within the day, because the end time is missing or zero. End
        /// 18:00 at 16:45 gives 1:15.
        /// </summary>
        public override TimeSpan? Remain(DateTimeOffset dt)
        {
            if (EndTime is null) return null;
            if (EndTime == TimeSpan.Zero) return null;

            return EndTime - dt.TimeOfDay;
        }

        public override DateTimeOffset? StartAt => new DateTimeOffset(StartDate).Add(StartTime);  // is not Nullable

        /// <summary>
        /// With no end time, the end moment is the start of EndDate.
        /// </summary>
        public override DateTimeOffset? EndAt => EndDate switch
        {
            null => null,
            { } when EndTime is null => EndDate is null ? null : new DateTimeOffset(EndDate.Value),
            { } => new DateTimeOffset(EndDate.Value).Add(EndTime.Value),
        };

        public override IProgram4.CMS.Program Played => CProgram;

        #endregion


        #region ... Converter ...

        /// <summary>
        /// Empty strings leave the defaults, so a missing start date is the earliest date and a
        /// missing start time is midnight. First throws when no program has this prog_id, so
        /// root.Programs must already be assigned when this runs.
        /// </summary>
        public CSchedule(CMS root, IProgram.Skd.Schedule schema) : base(schema)
        {
            if (!string.IsNullOrEmpty(schema.start_date)) StartDate = DateTime.Parse(schema.start_date);
            if (!string.IsNullOrEmpty(schema.start_time)) StartTime = TimeSpan.Parse(schema.start_time);
            if (!string.IsNullOrEmpty(schema.end_date)) EndDate = DateTime.Parse(schema.end_date);
            if (!string.IsNullOrEmpty(schema.end_time)) EndTime = TimeSpan.Parse(schema.end_time);

            CProgram = root.Programs.First(prog => prog.Schema.id == schema.prog_id);
        }

        #endregion
    }


    /// <summary>
    /// CMS program.
    /// </summary>
    public record CProgram(CMS Root, IProgram.Skd.Program Schema)
      : IProgram4.CMS.Program(Schema)
    {
        public CMS Root { get; init; } = Root;


        /// <summary>
        /// Returns the owning CMS alongside the program schema.
        /// </summary>
        public void Deconstruct(out CMS Root, out IProgram.Skd.Program Schema) =>
            (Root, Schema) = (this.Root, this.Schema);
    }
}
