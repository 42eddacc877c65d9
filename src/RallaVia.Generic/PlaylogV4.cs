/*
 * Records program, media and interaction history in a SQLite database named "playlog" and trims it
 * by age and by count. Conn builds one shared connection on first use, and every query below gets
 * it through the context's Playlog4.IControl. Element turns play, end and interaction events into
 * inserts and updates. Each of its writes runs through Global.Transaction with Element's one Lock,
 * and most then emit PlaylogRecorded. Setup chains that event to a delayed Usage count, whose
 * PlaylogCounted result drives count-based Recycle. Content reads rows back for a time window, and
 * Clear drops the tables and resets the cached connection.
 */
#define _CATCHER

namespace RallaVia.Generic;

using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json.Nodes;

/// <summary>
/// Represents a hook for playlog.
/// </summary>
internal record PlaylogV4: Playlog4.IControl, IComponent
{
    /// <summary>
    /// Holds the usage count started from a PlaylogRecorded handler in Setup. Each started count
    /// waits five seconds, then runs Usage and emits PlaylogCounted.
    /// </summary>
    private readonly IContext.Future<Playlog.Count> DetermineUsage = new();
    /// <summary>
    /// Caches the connection task built in Conn. Clear resets it, so the next Conn call connects
    /// again and recreates the tables.
    /// </summary>
    private readonly IContext.Future<DbConnection> DbConn = new();

    /// <summary>
    /// Builds playlog queries.
    /// </summary>
    private record Content(DateTimeOffset From, DateTimeOffset To): Playlog4.IContent
    {
        /// <summary>
        /// Reads event rows in the From–To window, limited by the given play records. Type and name
        /// are read from each row because the rows can differ.
        /// </summary>
        public async Task<IEnumerable<Playlog.Record<JsonNode>>> Event(IContext o, IEnumerable<Playlog.Record> list)
        {
            // The connection comes from whatever IControl the context holds, not from this record,
            // so every reader shares the one cached connection.
            var db = await o.Get<Playlog4.IControl>().Conn(o);

            using var cmd = Global.RecordSelect<object>(db, From, To, list);
            using var reader = await cmd.ExecuteReaderAsync(o.Cancellation());

            return await reader.Select(() => new Playlog.Record<JsonNode>(reader.GetString("id"))
            {
                at = reader.GetDateTimeOffset("at"),
                type = reader.GetString("type"),
                name = reader.GetString("name"),
                data = reader.GetJsonOr("data"),
            });
        }

        /// <summary>
        /// Reads the events that match one event kind in the window. Type and name are copied from
        /// the filter instead of read from the row, so every returned record carries the values of
        /// by.
        /// </summary>
        public async Task<IEnumerable<Playlog.Record<JsonNode>>> Event(IContext o, Playlog.Event by)
        {
            var db = await o.Get<Playlog4.IControl>().Conn(o);

            using var cmd = Global.RecordSelect<object>(db, From, To, by);
            using var reader = await cmd.ExecuteReaderAsync(o.Cancellation());

            return await reader.Select(() => new Playlog.Record<JsonNode>(reader.GetString("id"))
            {
                at = reader.GetDateTimeOffset("at"),
                type = by.Type,
                name = by.Name,
                data = reader.GetJsonOr("data"),
            });
        }

        /// <summary>
        /// Reads every event row in the From–To window, with no filter on play or kind.
        /// </summary>
        public async Task<IEnumerable<Playlog.Record<JsonNode>>> Event(IContext o)
        {
            var db = await o.Get<Playlog4.IControl>().Conn(o);

            using var cmd = Global.RecordSelect<object>(db, From, To);
            using var reader = await cmd.ExecuteReaderAsync(o.Cancellation());

            return await reader.Select(() => new Playlog.Record<JsonNode>(reader.GetString("id"))
            {
                at = reader.GetDateTimeOffset("at"),
                type = reader.GetString("type"),
                name = reader.GetString("name"),
                data = reader.GetJsonOr("data"),
            });
        }

        /// <summary>
        /// Reads play rows in the window. Each row becomes a Playlog.Record keyed by log_id, with
        /// nullable columns read through the Or readers.
        /// </summary>
        public async Task<IEnumerable<Playlog.Record>> Record(IContext o)
        {
            var db = await o.Get<Playlog4.IControl>().Conn(o);

            using var cmd = Global.RecordSelect(db, From, To);
            using var reader = await cmd.ExecuteReaderAsync(o.Cancellation());

            // An end reason is built only when end_at and end_by are both non-null, so a play
            // still open has a null end_reason. Start and end event links hold just an id, and
            // media_info is parsed from JSON text.
            return await reader.Select(() => new Playlog.Record(reader.GetString("log_id"))
            {
                start_reason = new(reader.GetString("start_by"), reader.GetDateTimeOffset("start_at")) { evt = reader.GetStringOr("evt_sid") is string startEventId ? new Playlog.Record<object>(startEventId) : null },
                end_reason = (reader.GetDateTimeOffsetOr("end_at"), reader.GetStringOr("end_by")) is (DateTimeOffset endAt, string endBy) ? new(endBy, endAt) { evt = reader.GetStringOr("evt_eid") is string endEventId ? new Playlog.Record<object>(endEventId) : null } : null,
                correlation_id = reader.GetStringOr("correlation_id"),
                prog_id = reader.GetUInt64Or("prog_id"),
                prog_name = reader.GetStringOr("prog_name"),
                proj_id = reader.GetUInt64Or("proj_id"),
                proj_name = reader.GetStringOr("proj_name"),
                proj_type = reader.GetInt32Or("proj_type"),
                sche_exid = reader.GetStringOr("sche_exid"),
                parent_id = reader.GetStringOr("parent_id"),
                media_id = reader.GetUInt64Or("media_id"),
                media_name = reader.GetStringOr("media_name"),
                media_type = reader.GetInt32Or("media_type"),
                media_info = reader.GetStringOr("media_info") is string json ? JSON.Into<Playlog.Media>(json, JSON.TEXT) : null,
            });
        }
    } /// record Content

    /// <summary>
    /// Manages playlog state.
    /// </summary>
    /// <param name="Model"> The model. </param>
    private record Element(Config5.IElement<Playlog> Model): Playlog4.IElement, IComponent
    {
        /// <summary>
        /// Lets one write transaction run at a time across all Log overloads of this Element.
        /// </summary>
        private readonly SemaphoreSlim Lock = new(1, 1);
        /// <summary>
        /// An exclusive scheduler: tasks queued on it run one at a time. Setup uses it for media
        /// handlers only.
        /// </summary>
        private readonly TaskScheduler Queue = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

        /// <inheritdoc/>
        public async Task Log(IContext o, Playlog.Record<object> e)
        {
            // A missing config still logs. Only an explicit Enabled == false skips the write.
            var prop = Model.Find(o);

            if (prop?.Enabled == false)
                return;

            var db = await o.Get<Playlog4.IControl>().Conn(o);

            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd = Global.RecordCreate(db, e);

                cmd.Transaction = tx;
                await cmd.ExecuteNonQueryAsync(o.Cancellation());
            });
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<MediaPlayed> e)
        {
            var prop = Model.Find(o);

            if (prop?.Enabled == false)
                return;

            // Media is logged only when its enclosing program play has an id, that is, while a
            // ProgramPlayed entry for it is open.
            var parent = e.Data.Item.Block.PG;

            if (string.IsNullOrEmpty(parent.PlayId))
                return;

            var item = e.Data.Item;

            // The new id is stored on the item itself, so the matching MediaEnded can find and
            // close this row.
            item.PlayId = Ulid.Next();

            var db = await o.Get<Playlog4.IControl>().Conn(o);
            // An event-triggered start records ByEvent with a copy of the triggering event.
            // Otherwise it records BySchedule. An event with a null type is stored with an empty
            // string.
            var reason = e.Data.Event is not null ? (Playlog.Reason)new(Playlog.Reason.ByEvent, e.Time) { evt = new(e.Data.Event.Base.Id) { at = e.Time, type = e.Data.Event.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.Event.Base.Elem.Schema.on.evt, data = e.Data.Event.Value } } : new(Playlog.Reason.BySchedule, e.Time);
            // The media row is linked to its program through parent_id. media_info is set only
            // when the schema has a duration.
            var rec = new Playlog.Record(item.PlayId)
            {
                start_reason = reason,
                parent_id = parent.PlayId,
                media_id = item.Media.Schema.id,
                media_name = item.Media.Schema.name,
                media_type = item.Media.Schema.media_type_id,
                media_info = item.Media.Schema.duration is long duration ? new() { length = item.Media.Schema.duration } : null,
            };

            // The play row, the item row and, for event starts, the event row and its link all
            // share transaction tx, in that order, under Lock.
            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd1 = Global.RecordCreate(db, rec);

                cmd1.Transaction = tx;
                await cmd1.ExecuteNonQueryAsync(o.Cancellation());

                using var cmd2 = Global.RecordCreate(db, rec, item);

                cmd2.Transaction = tx;
                await cmd2.ExecuteNonQueryAsync(o.Cancellation());

                if (reason.evt != null)
                {
                    using var cmd3 = Global.RecordCreate(db, reason);

                    cmd3.Transaction = tx;
                    await cmd3.ExecuteNonQueryAsync(o.Cancellation());

                    using var cmd4 = Global.RecordCreate(db, rec, reason);

                    cmd4.Transaction = tx;
                    await cmd4.ExecuteNonQueryAsync(o.Cancellation());
                }
            });

            // Emitted after the transaction returns. The PlaylogV4.Setup handler for this event
            // starts the usage count.
            o.Emit(new PlaylogRecorded(rec));
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<ProgramEnded> e)
        {
            // Unlike the start handlers, the end handlers have no Enabled check, so a play begun
            // while logging was on is still closed after it is turned off.
            var prog = e.Data.Elem;

            if (string.IsNullOrEmpty(prog.PlayId))
                return;

            var exiting = o.Exiting();

            o = exiting ? o.Next(new()) : o; /// reset context for shutdown tasks.

            // The reason is chosen in this order: shutdown gives ByForceEnd, an ending event gives
            // ByEventEnd with the event copied, and otherwise ByEnd.
            var reason = exiting ? new Playlog.Reason(Playlog.Reason.ByForceEnd, e.Time) : (e.Data.On is not null ? (Playlog.Reason)new(Playlog.Reason.ByEventEnd, e.Time) { evt = new(e.Data.On.Base.Id) { at = e.Time, type = e.Data.On.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.On.Base.Elem.Schema.on.evt, data = e.Data.On.Value } } : new(Playlog.Reason.ByEnd, e.Time));
            var rec = new Playlog.Record(prog.PlayId) { end_reason = reason };

            // Clearing the id before the first await makes a second end event for the same program
            // stop at the empty-id guard above, and leaves the id of its next play alone. The
            // record already holds its own copy of the id.
            prog.PlayId = null;

            var db = await o.Get<Playlog4.IControl>().Conn(o);

            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd1 = Global.RecordUpdate(db, rec);

                cmd1.Transaction = tx;
                // If the update matched no row, the event rows are skipped. The method still emits
                // PlaylogRecorded, because this return only leaves the lambda.
                if (await cmd1.ExecuteNonQueryAsync(o.Cancellation()) == 0)
                    return;

                if (reason.evt != null)
                {
                    using var cmd3 = Global.RecordCreate(db, reason);

                    cmd3.Transaction = tx;
                    await cmd3.ExecuteNonQueryAsync(o.Cancellation());

                    using var cmd4 = Global.RecordUpdate(db, rec, reason);

                    cmd4.Transaction = tx;
                    await cmd4.ExecuteNonQueryAsync(o.Cancellation());
                }
            });

            o.Emit(new PlaylogRecorded(rec));
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<MediaEnded> e)
        {
            if (string.IsNullOrEmpty(e.Data.Item.PlayId))
                return;

            // A null Closed counts as false, so only an explicit true swaps in a fresh context and
            // forces the end.
            o = e.Data.Closed ?? false ? o.Next(new()) : o; /// reset context for shutdown tasks.

            var item = e.Data.Item;
            // Precedence is Closed, then Corrupted, then event, then normal end. For example,
            // Closed = true with Corrupted = true gives ByForceEnd, not ByException.
            var reason = e.Data.Closed ?? false ? new Playlog.Reason(Playlog.Reason.ByForceEnd, e.Time) : e.Data.Corrupted ?? false ? new Playlog.Reason(Playlog.Reason.ByException, e.Time) : (e.Data.Event is not null ? (Playlog.Reason)new(Playlog.Reason.ByEventEnd, e.Time) { evt = new(e.Data.Event.Base.Id) { at = e.Time, type = e.Data.Event.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.Event.Base.Elem.Schema.on.evt, data = e.Data.Event.Value } } : new(Playlog.Reason.ByEnd, e.Time));
            var rec = new Playlog.Record(item.PlayId) { end_reason = reason };

            // Clearing the id before the first await makes a repeated end event for the same item
            // stop at the empty-id guard above, and leaves the id of its next play alone. The
            // record already holds its own copy of the id.
            item.PlayId = null;

            var db = await o.Get<Playlog4.IControl>().Conn(o);

            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd1 = Global.RecordUpdate(db, rec);

                cmd1.Transaction = tx;
                // A zero row count means no open play row had this id, so no end event is
                // attached.
                if (await cmd1.ExecuteNonQueryAsync(o.Cancellation()) == 0)
                    return;

                if (reason.evt != null)
                {
                    using var cmd3 = Global.RecordCreate(db, reason);

                    cmd3.Transaction = tx;
                    await cmd3.ExecuteNonQueryAsync(o.Cancellation());

                    using var cmd4 = Global.RecordUpdate(db, rec, reason);

                    cmd4.Transaction = tx;
                    await cmd4.ExecuteNonQueryAsync(o.Cancellation());
                }
            });

            o.Emit(new PlaylogRecorded(rec));
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<ProgramPlayed> e)
        {
            var prop = Model.Find(o);

            if (prop?.Enabled == false)
                return;

            var prog = e.Data.Elem;

            // A new Ulid per program play. It is kept on the program element so ProgramEnded and
            // child MediaPlayed can use it.
            prog.PlayId = Ulid.Next();

            var sche = e.Data.Sche?.Elem;

            // A schedule with the same schema id as the program is dropped. For example, a program
            // scheduled directly as itself leaves proj_id, proj_name and proj_type null.
            sche = (sche?.Schema.id == prog.Schema.id) ? null : sche;

            var db = await o.Get<Playlog4.IControl>().Conn(o);
            var reason = e.Data.On is not null ? (Playlog.Reason)new(Playlog.Reason.ByEvent, e.Time) { evt = new(e.Data.On.Base.Id) { at = e.Time, type = e.Data.On.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.On.Base.Elem.Schema.on.evt, data = e.Data.On.Value } } : new(Playlog.Reason.BySchedule, e.Time);
            // sche_exid is the schedule object's hash code as text. It is null when the event
            // carries no schedule.
            var rec = new Playlog.Record(prog.PlayId)
            {
                start_reason = reason,
                prog_id = prog.Schema.id,
                prog_name = prog.Schema.name,
                proj_id = sche?.Schema.id,
                proj_name = sche?.Schema.name,
                proj_type = sche?.Schema.prog_type_id,
                sche_exid = e.Data.Sche?.GetHashCode().ToString(),
            };

            // The same write sequence as MediaPlayed, with the program element taking the item's
            // place in the second statement.
            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd1 = Global.RecordCreate(db, rec);

                cmd1.Transaction = tx;
                await cmd1.ExecuteNonQueryAsync(o.Cancellation());

                using var cmd2 = Global.RecordCreate(db, rec, prog);

                cmd2.Transaction = tx;
                await cmd2.ExecuteNonQueryAsync(o.Cancellation());

                if (reason.evt != null)
                {
                    using var cmd3 = Global.RecordCreate(db, reason);

                    cmd3.Transaction = tx;
                    await cmd3.ExecuteNonQueryAsync(o.Cancellation());

                    using var cmd4 = Global.RecordCreate(db, rec, reason);

                    cmd4.Transaction = tx;
                    await cmd4.ExecuteNonQueryAsync(o.Cancellation());
                }
            });

            o.Emit(new PlaylogRecorded(rec));
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<ProgramShowed> e)
        {
            var prop = Model.Find(o);

            if (prop?.Enabled == false)
                return;

            var prog = e.Data.Elem;

            // Shown programs get a 12-character Nanoid where played programs get a Ulid.
            // Everything after this matches the ProgramPlayed path.
            prog.PlayId = Nanoid.Alphabet(12);

            var sche = e.Data.Sche?.Elem;

            sche = (sche?.Schema.id == prog.Schema.id) ? null : sche;

            var db = await o.Get<Playlog4.IControl>().Conn(o);
            var reason = e.Data.On is not null ? (Playlog.Reason)new(Playlog.Reason.ByEvent, e.Time) { evt = new(e.Data.On.Base.Id) { at = e.Time, type = e.Data.On.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.On.Base.Elem.Schema.on.evt, data = e.Data.On.Value } } : new(Playlog.Reason.BySchedule, e.Time);
            // The fields are the same as ProgramPlayed, including the dropped self-schedule.
            var rec = new Playlog.Record(prog.PlayId) { start_reason = reason, prog_id = prog.Schema.id, prog_name = prog.Schema.name, proj_id = sche?.Schema.id, proj_name = sche?.Schema.name, proj_type = sche?.Schema.prog_type_id, sche_exid = e.Data.Sche?.GetHashCode().ToString() };

            await Global.Transaction(db, Lock, async tx =>
            {
                using var cmd1 = Global.RecordCreate(db, rec);

                cmd1.Transaction = tx;
                await cmd1.ExecuteNonQueryAsync(o.Cancellation());

                using var cmd2 = Global.RecordCreate(db, rec, prog);

                cmd2.Transaction = tx;
                await cmd2.ExecuteNonQueryAsync(o.Cancellation());

                if (reason.evt != null)
                {
                    using var cmd3 = Global.RecordCreate(db, reason);

                    cmd3.Transaction = tx;
                    await cmd3.ExecuteNonQueryAsync(o.Cancellation());

                    using var cmd4 = Global.RecordCreate(db, rec, reason);

                    cmd4.Transaction = tx;
                    await cmd4.ExecuteNonQueryAsync(o.Cancellation());
                }
            });

            o.Emit(new PlaylogRecorded(rec));
        } /// Log()

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<BlockClicked> e) =>
            await Log(o, new Playlog.Record<object>(e.Data.On.Base.Id) { at = e.Time, type = e.Data.On.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.On.Base.Elem.Schema.on.evt, data = e.Data.On.Value });

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<SensorTriggered> e) =>
            await Log(o, new Playlog.Record<object>(e.Data.Base.Id) { at = e.Time, type = e.Data.Base.Elem.Schema.on.type ?? String.Empty, name = e.Data.Base.Elem.Schema.on.evt, data = e.Data.Value });

        /// <inheritdoc/>
        public async Task Log(IContext o, CloudEvent<FacematchSettled> e)
        {
            // The person is turned into a level by the context's IFacematch. It is logged as a
            // FaceDetected event under a fresh id through the single-event Log overload, which
            // honours Enabled.
            var level = o.Get<IFacematch>().Build(e.Data.Person);

            await Log(o, new Playlog.Record<object>(Nanoid.Alphabet(12)) { at = e.Time, type = Playlog.Event.FaceDetected.Type, name = Playlog.Event.FaceDetected.Name, data = level });
        } /// Log()

        /// <inheritdoc/>
        public void Setup(IExpress app)
        {
        #pragma warning disable IDE0053

            // A config change with next Enabled == false emits PlaylogDisabled. Any other value, a
            // null next included, emits PlaylogEnabled.
            app.On<ConfigUpdated<Playlog>>((a, e) =>
            {
                var next = e.Data.Next;
                var o = app.Context(e);

                if (next?.Enabled == false)
                {
                    o.Emit<PlaylogDisabled>(new((string)null));
                    return;
                }
                else
                {
                    o.Emit<PlaylogEnabled>(new((string)null));
                }
            });
            // The interaction and program-start handlers build their context from the event with
            // app.Context.
            app.On<FacematchSettled>(async (a, e) =>
            {
                var o = app.Context(e);

                await Log(o, e);
            });
            app.On<BlockClicked>(async (a, e) =>
            {
                var o = app.Context(e);

                await Log(o, e);
            });
            app.On<ProgramPlayed>(async (a, e) =>
            {
                var o = app.Context(e);

                await Log(o, e);
            });
            app.On<ProgramShowed>(async (a, e) =>
            {
                var o = app.Context(e);

                await Log(o, e);
            });
            // ProgramEnded, like the media handlers, builds its context with app.Next rather than
            // app.Context.
            app.On<ProgramEnded>(async (a, e) =>
            {
                var o = app.Next(e);

                await Log(o, e);
            });
            // Media events are handled off the emitter's thread, one at a time in the order they
            // were raised, so an item's end is taken before its next play starts.
            app.On<MediaPlayed>(Queue, async (a, e) =>
            {
                // MediaPlayed runs on Queue, so it cannot overlap a MediaEnded also queued there.
                var o = app.Next(e);

                await Log(o, e);
            });
            app.On<MediaEnded>(Queue, async (a, e) =>
            {
                var o = app.Next(e);

                await Log(o, e);
            });

        #pragma warning restore IDE0053
        } /// Setup()
    } /// record Element

    /// <summary>
    /// Recycles record.
    /// </summary>
    /// <param name="o">  The operation context. </param>
    /// <param name="e">  The event argument. </param>
    /// <returns> (none). </returns>
    public async Task Recycle(IContext o, Playlog.Count e)
    {
        // Count-based trim. A null config makes the comparison false, so nothing is removed. The
        // connection is still opened first.
        var prop = o.Cfg<Playlog>().Find(o);
        var db = await Conn(o);

        if (e.event_data > prop?.TimedataMaxCount)
        {
            const ulong Divisor = 10;
            // The trim size is one tenth of the limit, never below one. For example, a limit of
            // 50000 removes 5000, and a limit of 5 gives 0, which is raised to 1.
            var max = Math.Max(prop.TimedataMaxCount / Divisor, 1ul);

            using (var cmd = Global.RecordRecycle<object>(db, max))
            {
                var count = await cmd.ExecuteNonQueryAsync(o.Cancellation());
                o.Emit(new PlaylogCleaned(count, "event_data") { Reason = "too many records" });
            } /// using
        } /// if
    } /// Recycle()

    /// <summary>
    /// Recycles record.
    /// </summary>
    /// <param name="o">  The operation context. </param>
    /// <param name="prop">  The configuration. </param>
    /// <returns> (none). </returns>
    public async Task Recycle(IContext o, Playlog prop)
    {
        #pragma warning disable IDE0037 /// Use inferred member name

        // One now is taken for both cutoffs, so the two tables are trimmed against the same
        // moment.
        var now = DateTimeOffset.Now;
        var db = await Conn(o);

        // Event data older than now minus TimedataRecycle is removed. For example, 7 days cuts
        // everything before a week ago.
        var to = now.Add(-prop.TimedataRecycle);

        using (var cmd = Global.RecordRecycle<object>(db, to))
        {
            var count = await cmd.ExecuteNonQueryAsync(o.Cancellation());
            o.Emit(new PlaylogCleaned(count, "event_data") { To = to });
        } /// using

        // Play rows use their own retention, RecordRecycle, which can differ from the event
        // data's.
        to = now.Add(-prop.RecordRecycle);

        using (var cmd = Global.RecordRecycle(db, to))
        {
            var count = await cmd.ExecuteNonQueryAsync(o.Cancellation());
            o.Emit(new PlaylogCleaned(count, "play_logs") { To = to });
        } /// using

        #pragma warning restore IDE0037
    } /// Recycle()

    /// <summary>
    /// Recycles record based on PRG configurations.
    /// </summary>
    /// <param name="o">  The operation context. </param>
    /// <returns> (none). </returns>
    public async Task Recycle(IContext o)
    {
        // Without a config there is no retention to apply, so nothing is recycled.
        var prop = o.Cfg<Playlog>().Find(o);

        if (prop is null)
            return;

        await Recycle(o, prop);
    } /// Recycle()

    /// <summary>
    /// Gets usage.
    /// </summary>
    /// <param name="o"> The Context to process.</param>
    /// <returns> The usage. </returns>
    public async Task<Playlog.Count> Usage(IContext o)
    {
        // The usage query is expected to return one row with page and per-table counts.
        var db = await Conn(o);

        using var cmd = Global.TableUsage(db);
        using var reader = await cmd.ExecuteReaderAsync(o.Cancellation());

        // An empty result becomes a NotFound with status 404 instead of a zeroed count.
        if (!await reader.ReadAsync(o.Cancellation()))
            throw new NotFound(o, 404, null) { Detail = "no data found" };

        return new()
        {
            page_size = reader.GetUInt64("page_size"),
            page_count = reader.GetUInt64("page_count"),
            play_logs = reader.GetUInt64("play_logs"),
            event_data = reader.GetUInt64("event_data"),
        };
    } /// Usage()

    /// <inheritdoc/>
    public Playlog4.IContent Where(DateTimeOffset from, DateTimeOffset to) =>
        new Content(from, to);

    /// <summary>
    /// Query connection.
    /// </summary>
    /// <param name="o">   The operation context. </param>
    /// <returns> Database connection. </returns>
    public Task<DbConnection> Conn(IContext o)
    {
        #pragma warning disable IDE0057 /// Use range operator

        // The lock makes concurrent callers share the one cached connection task instead of each
        // starting setup.
        lock (this)
        {
            return DbConn.Then(async () =>
            {
                // On first use it connects, runs VACUUM, creates the tables, then runs
                // RecordEnding, in that order, before any caller gets the connection.
                var db = await o.Get<IDatabase.SQLite>().Db("playlog").Connect(o);

                using (var cmd = Global.QueryExecute(db, "VACUUM"))
                    await cmd.ExecuteNonQueryAsync(o.Cancellation());

                using (var cmd = Global.TableCreate(db))
                    await cmd.ExecuteNonQueryAsync(o.Cancellation());

                // The start time of this process is passed to RecordEnding, so the pass is keyed
                // on when the current run began.
                var proc = Process.GetCurrentProcess();
                var start = new DateTimeOffset(proc.StartTime);

                using (var cmd = Global.RecordEnding(db, start))
                    await cmd.ExecuteNonQueryAsync(o.Cancellation());

                return db;
            });
        } /// lock

        #pragma warning restore IDE0057
    } /// Conn()

    /// <summary>
    /// Clear storage within async.
    /// </summary>
    /// <param name="o">  The operation context. </param>
    /// <returns> (none). </returns>
    public Task Clear(IContext o)
    {
        // The lock keeps a Conn call from slipping in between taking the current task and
        // resetting it.
        lock (this)
        {
            // The current connection task is taken before the reset, so the drop below runs on the
            // old connection while the next Conn builds a fresh one.
            var conn = Conn(o);

            /// /////////////////////////////////////////////////////////////////////////
            /// NOTE: reset connection
            /// /////////////////////////////////////////////////////////////////////////
            DbConn.Reset();

            // The drop waits for the old connection if its setup has not finished, then removes
            // the tables.
            return Task.Run(async () =>
            {
                using var stmt = Global.TableRemove(await conn);

                await stmt.ExecuteNonQueryAsync(o.Cancellation());
            });
        } /// lock
    } /// Clear()

    /// <inheritdoc/>
    public void Setup(IExpress app)
    {
    #pragma warning disable IDE0053

        // The config is registered as JSON under PlaylogConfig, with a fresh Playlog as the
        // default for any context.
        var cfg = app.Get<Config5.IControl>();
        var @default = new Playlog();

        app.Use(cfg.JSON<Playlog>("PlaylogConfig", new(o => @default)));
        // Element receives the Playlog config so each Log call can look up Enabled for its
        // context.
        app.Use<Playlog4.IElement>(new Element(app.Cfg<Playlog>()));

        // On device termination the tables are dropped here, and a second handler below drops the
        // stored config.
        app.On<DeviceTerminated>(async (a, e) =>
        {
            var o = app.Context(e);

            await Clear(o);
        });
        // Completes the cycle: a usage count arrives here and triggers the count-based Recycle.
        app.On<PlaylogCounted>(async (a, e) =>
        {
            var o = app.Context(e);

            await Recycle(o, e.Data.Db);
        });
        app.On<PlaylogRecorded>(async (a, e) =>
        {
            var o = app.Context(e);

            // Each recorded entry hands DetermineUsage a job that waits five seconds, counts usage
            // and emits PlaylogCounted.
            await DetermineUsage.Next(async () =>
            {
                await o.Wait(TimeSpan.FromSeconds(5.0));

                var data = await Usage(o);

                o.Emit(new PlaylogCounted(data));

                return data;
            });
        });
        app.On<DeviceTerminated>((a, e) =>
        {
            var o = app.Context(e);
            var prop = o.Cfg<Playlog>();

            prop.Drop(o);
        });
        // Looking up the config when a registration is found loads it for that context. The result
        // is not used here.
        app.On<RegistrationFound>((a, e) =>
        {
            var o = app.Context(e);
            var prop = o.Cfg<Playlog>();

            prop.Find(o);
        });

    #pragma warning restore IDE0053
    } /// Setup()
} /// record PlaylogV4
