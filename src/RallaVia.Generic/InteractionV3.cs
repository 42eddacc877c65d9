/*
 * Matches incoming sensor values against the interaction rules of the program held in Current, and
 * runs the interactions those rules trigger. Setup wires the events: ProgramPlayed stores the
 * program element and ProgramStopped clears it, and Evaluations and Points read whatever it holds.
 * Sensor values pass through the context's Sensor.ICache into a Batch, and each evaluation tests
 * that batch and emits SensorTriggered when it matches. The SensorTriggered, BlockClicked,
 * ProgramIdled and ProgramInteracted handlers wrap what they carry into a LazyJob. LazyQueue keeps
 * one LazyExecute per target, which runs the job at once, makes it wait out the running job's
 * interval, or drops it.
 */
#pragma warning disable CA2255
#pragma warning disable IDE1006
using System.Collections.Concurrent;

namespace RallaVia.Generic;

/// <summary>
/// Current and Queue are instance fields, so every handler registered in Setup and every Evaluate
/// call share the same program and queues.
/// </summary>
internal record InteractionV3 : IComponent, Interaction.IControl
{
    #region Public

    /// <summary>
    /// Collects the interactions of the element and of each of its blocks. Those with an Event
    /// become EvaluationEvent. Those without one are kept only when on.evt is SensorInput and
    /// become EvaluationSensor, which needs the element to find its target block.
    /// </summary>
    public IEnumerable<Interaction.IEvaluation> Evaluation(Program.IElement e) =>
        e.When
        .Concat(e.Block().SelectMany(b => b.When))
        .Where(interact =>
        {
            if (interact.Event != null) return true;
            if (interact.Schema.on.evt != Interaction.Type.SensorInput) return false;
            return true;
        })
        .Select(i => i.Event == null
            ? new EvaluationSensor(i, e) as Interaction.IEvaluation
            : new EvaluationEvent(i));

    /// <summary>
    /// Empty when Current is null, for example after ProgramStopped.
    /// </summary>
    public IEnumerable<Interaction.IEvaluation> Evaluations =>
        Current.Get()?.Evaluations ?? Enumerable.Empty<Interaction.IEvaluation>();

    public IEnumerable<Sensor.IPoint> Points =>
        Current.Get()?.Acceptable ?? Enumerable.Empty<Sensor.IPoint>();

    public IEnumerable<Sensor.Value> Accept(IEnumerable<Sensor.Value> list)
    {
        // A value passes when at least one point's Hit accepts it, so nothing passes while no
        // program is set.
        var accepts = Points;
        return list.Where(item =>
            accepts.FirstOrDefault(accept =>
                accept.Hit(item)) != null);
    }

    public void Evaluate(IContext o, IEnumerable<Sensor.Value> data)
    {
        var cache = o.Get<Sensor.ICache>();
        // The batch is built from the cache's Get after this update, so it holds what the cache
        // returns then, not only data.
        cache.Update(o, data);
        Evaluate(o, cache);
    }

    /// <summary>
    /// The batch id from Nanoid.Alphabet(12) is passed into InteractionTriggered for every hit on
    /// this batch.
    /// </summary>
    public void Evaluate(IContext o, Sensor.ICache a) =>
        Evaluate(o,
            new Sensor.Batch(
                Nanoid.Alphabet(12),
                a.Get()));

    public void Evaluate(IContext o, Sensor.Batch a)
    {
        // Every evaluation sees the same batch, and cancellation is checked before each one. A
        // failing evaluation is emitted on the context without stopping the rest, and a cancelled
        // one is ignored.
        foreach (var evaluation in Evaluations)
        {
            if (o.Cancelled()) return;
            try
            {
                evaluation.Hit(o, a);
            }
            catch (OperationCanceledException) { }
            catch (OperationFailed ex) { o.Emit(ex); }
            catch (Exception ex) { o.Emit(ex); }
        }
    }

    /// <summary>
    /// A single value goes through the same cache update as a list.
    /// </summary>
    public void Evaluate(IContext o, Sensor.Value data) =>
        Evaluate(o, new[] { data });

    /// <summary>
    /// Re-evaluates what the cache already holds without adding new values.
    /// </summary>
    public void Evaluate(IContext o)
    {
        var cache = o.Get<Sensor.ICache>();
        Evaluate(o, cache);
    }

    public void Event(IContext o, CloudEvent<ProgramInteracted> e)
    {
        // The job takes the SensorTriggered held in Data.On, and the outer event, whose Time
        // anchors the job's interval and retain timeout.
        var task = new LazyJob(e.Data.On, e);
        Queue.Execute(o, task);
    }

    public void Event(IContext o, CloudEvent<SensorTriggered> e)
    {
        // A sensor trigger is its own job source, so Data is used directly.
        var task = new LazyJob(e.Data, e);
        Queue.Execute(o, task);
    }

    public void Event(IContext o, CloudEvent<ProgramIdled> e)
    {
        var task = new LazyJob(e.Data.On, e);
        Queue.Execute(o, task);
    }

    public void Event(IContext o, CloudEvent<BlockClicked> e)
    {
        var task = new LazyJob(e.Data.On, e);
        Queue.Execute(o, task);
    }

    public void Setup(IExpress app)
    {
        app.Use<Web.IListen>(new HTTPAPI());

        app.On<ProgramBeginning>(
            (_, e) =>
            {
                var o = app.Context(e);
                // Clearing cancels any waiting jobs and forgets every target's running job before
                // the new program starts.
                Queue.Clear();
            });
        app.On<ProgramPlayed>(
            (_, e) =>
            {
                var o = app.Context(e);
                // Current must be set before the emit, because Points reads it.
                Current.Set(e.Data.Elem);
                o.Emit(new InteractionAllowed(
                    Points.Select(pt => pt.Key)));
            });
        app.On<ProgramStopped>(
            (_, e) =>
            {
                var o = app.Context(e);
                // Once Current is null, Points is empty, so the emitted InteractionAllowed carries
                // no keys.
                Current.Set(null);
                o.Emit(new InteractionAllowed(
                    Points.Select(pt => pt.Key)));
            });

        // The four handlers below only build a context and hand the event to the matching Event
        // overload, which queues it.
        app.On<BlockClicked>(
            (_, e) =>
            {
                var o = app.Context(e);
                Event(o, e);
            });

        app.On<ProgramIdled>(
            (_, e) =>
            {
                var o = app.Context(e);
                Event(o, e);
            });

        app.On<ProgramInteracted>(
            (_, e) =>
            {
                var o = app.Context(e);
                Event(o, e);
            });

        app.On<SensorTriggered>(
            (_, e) =>
            {
                var o = app.Context(e);
                Event(o, e);
            });
    }
    #endregion

    #region Representation
    record HTTPAPI : IComponent<Web.IListen>
    {
        static readonly string QueryAcceptables = "QueryAcceptables";

        public void Setup(IExpress app, Web.IListen http)
        {
            // Registers the QueryAcceptables permission with a handler that does nothing.
            app.Service<Security.IAM>()
               .Authorize(
                    QueryAcceptables,
                    (o, _) => { });
            http.Get(
                "/debug/v3/interactions/acceptables",
                async (o, req, res) =>
                {
                    // The caller's identity is resolved and checked against QueryAcceptables
                    // before any data is read.
                    await (await req.Identity(o))
                        .Determine(o, QueryAcceptables);
                    var interact = o.Get<Interaction.IControl>();
                    // Each point becomes sensor, output and format, where Sensor.Format.None gives
                    // a null format and any other format gives its ToString.
                    await res.Json(o,
                        interact.Points.Select(pt =>
                            new
                            {
                                sensor = pt.Self.Sensor.Name,
                                output = pt.Self.Name,
                                format = pt.Self.Type switch
                                {
                                    var f when f == Sensor.Format.None => default(string),
                                    var f => f.ToString()
                                }
                            }));
                });
        }
    }

    #endregion

    #region Entity
    /// <summary>
    /// The program element that is playing, read and written through Get and Set. It is null before
    /// the first ProgramPlayed and after ProgramStopped.
    /// </summary>
    readonly IContext.Atomic<Program.IElement> Current = new(default);
    readonly LazyQueue Queue = new();

    /// <summary>
    /// Orders the jobs for one target. Current is the job last launched and Waiting is the context
    /// of the one job waiting for it. Both change only under lock(this).
    /// </summary>
    record LazyExecute
    {
        public IContext? Waiting = default;
        public LazyJob Current;

        public void Clear()
        {
            lock (this)
            {
                Waiting?.Cancel();
                Waiting = default;
                Current = default!;
            }
        }

        /// <summary>
        /// InteractionEvaluated is emitted for every job. The job runs at once when no job ran
        /// before, when the running job is not lockable, when the new job interrupts it, or when
        /// the running job's interval is over. Otherwise a durable job waits, and any other job is
        /// dropped with InteractionDropped.
        /// </summary>
        public Task Execute(IContext o, LazyJob job)
        {
            lock (this)
            {
                o.Emit(new InteractionEvaluated(job.BY.Base.Elem));
                if (Current == default) return ExecuteImmediately(o, job);
                if (!Current.Lockable()) return ExecuteImmediately(o, job);

                if (Current.Interruptible(job)) return ExecuteImmediately(o, job);
                // Example: the running job's event is at 10:00:00 with an interval of 5 s, so from
                // 10:00:05 on a new job runs at once.
                if (Current.End(o)) return ExecuteImmediately(o, job);

                if (job.Durable()) return WaitForInterruptible(o, job);

                o.Emit(new InteractionDropped(
                    Reason: "not interruptible or durable"));
                return Task.CompletedTask;
            }
        }

        public Task ExecuteImmediately(IContext o, LazyJob job)
        {
            // Cancelling Waiting means a job launched directly replaces any job still waiting. The
            // lock covers only this swap, and the element's Execute runs through o.Then outside
            // it. A null Execute completes at once.
            lock (this)
            {
                Waiting?.Cancel();
                Current = job;
            }
            o.Emit(new InteractionLaunched());
            return o.Then(() =>
                job.BY.Base.Elem.Execute?.Invoke(o, job.BY) ?? Task.CompletedTask);
        }

        /// <summary>
        /// Only one job waits per target, because a new waiter cancels the previous one. The job
        /// waits for the time left on Current's interval, then runs unless its own retain timeout
        /// has passed. Example: running job at 10:00:00 with a 5 s interval, new job at 10:00:02
        /// with retain_timeout 10: it waits about 3 s and runs at 10:00:05, before 10:00:12.
        /// </summary>
        public Task WaitForInterruptible(IContext o, LazyJob job)
        {
            TimeSpan delay = TimeSpan.Zero;
            lock (this)
            {
                Waiting?.Cancel();
                // The new context is captured in a local, so the delayed body waits on its own
                // context even if Waiting is replaced later.
                var waiting = Waiting = o.Context();
                delay = Current?.Left(o) ?? TimeSpan.Zero;
                return Waiting.Then(async () =>
                {
                    o.Emit(new InteractionPending(
                        Delay: delay,
                        Reason: "prevent duration"));
                    await waiting.Wait(delay);
                    if (job.Expired())
                        o.Emit(new InteractionExpired());
                    else
                        await ExecuteImmediately(o, job);
                });
            }
        }
    }

    record LazyQueue
    {
        public readonly Dictionary<ulong, LazyExecute> Dict = new();

        /// <summary>
        /// The key is then.block_id when set, else then.prog_id, else 0. Jobs aimed at the same
        /// block or program therefore share one LazyExecute.
        /// </summary>
        public LazyExecute Queue(SensorTriggered e) =>
            e.Base.Elem.Schema.then.block_id is { } blk ? Queue(blk)
            : e.Base.Elem.Schema.then.prog_id is { } prg ? Queue(prg)
            : Queue(ulong.MinValue);

        public LazyExecute Queue(ulong id)
        {
            // Looks up or creates the entry under the lock, so concurrent callers for one id get
            // the same LazyExecute.
            lock (this)
            {
                if (Dict.TryGetValue(id, out var exec)) return exec;
                Dict.Add(id, new());
                return Dict[id];
            }
        }

        public Task Execute(IContext o, LazyJob job) =>
            Queue(job.BY).Execute(o, job);

        public void Clear()
        {
            lock (this)
            {
                // Each entry is cleared first so its waiting job is cancelled before the entry is
                // dropped.
                foreach (var item in Dict.Values) item.Clear();
                Dict.Clear();
            }
        }
    }

    record LazyJob
    {
        public SensorTriggered BY { get; init; }
        public CloudEvent Event { get; init; }

        public LazyJob(SensorTriggered BY, CloudEvent Event)
        {
            this.BY = BY;
            this.Event = Event;
        }

        /// <summary>
        /// prevent_duration is in seconds. A value of 0 means the current program's schema
        /// duration, or 0 when there is none. A null value gives 0. Example: prevent_duration 0
        /// with a program duration of 30 gives 30 s.
        /// </summary>
        public TimeSpan Interval(IContext o) =>
            TimeSpan.FromSeconds(
            BY.Base.Elem.Schema.todo.args.prevent_duration switch
            {
                0 => o.Get<Program.IControl>().Current?.Schema.duration ?? 0,
                var dur => dur ?? 0
            });

        public TimeSpan Duration() =>
            TimeSpan.FromSeconds(
                BY.Base.Elem.Schema.todo.args.retain_timeout ?? 0);

        public TimeSpan Left(IContext o)
        {
            var dur = Interval(o);
            return Left(dur);
        }

        /// <summary>
        /// Event time plus duration, minus now. The result turns negative once that moment has
        /// passed.
        /// </summary>
        public TimeSpan Left(TimeSpan duration)
        {
            var now = DateTimeOffset.Now;
            return Event.Time + duration - now;
        }

        public bool End(IContext o)
        {
            var now = DateTimeOffset.Now;
            var dur = Interval(o);
            return now >= Event.Time + dur;
        }

        public bool Top() => BY.Base.Elem.Schema.todo.args.top_priority ?? default;

        /// <summary>
        /// A null retain_timeout counts as 0, so such a job is expired from its own event time on.
        /// </summary>
        public bool Expired()
        {
            var now = DateTimeOffset.Now;
            var dur = TimeSpan.FromSeconds(
                BY.Base.Elem.Schema.todo.args.retain_timeout ?? default);
            return now >= Event.Time + dur;
        }

        /// <summary>
        /// A null retain_timeout compares false, so the job is not durable.
        /// </summary>
        public bool Durable() => BY.Base.Elem.Schema.todo.args.retain_timeout > 0;

        /// <summary>
        /// A null prevent_duration compares false, so that job is not lockable and never holds back
        /// later jobs.
        /// </summary>
        public bool Lockable() => BY.Base.Elem.Schema.todo.args.prevent_duration >= 0;

        /// <summary>
        /// Called on the running job with the new one. It is true only when the new job is top
        /// priority and the running one is not.
        /// </summary>
        public bool Interruptible(LazyJob by) => !Top() && by.Top();

        public void Deconstruct(out SensorTriggered BY, out CloudEvent Event)
        {
            BY = this.BY;
            Event = this.Event;
        }
    }

    record SensorPoint : Sensor.IPoint
    {
        public Sensor.Point Self { get; init; }
        /// <summary>
        /// Example: sensor Temp with output value gives the key "Temp(value)", which is used to
        /// drop duplicate points.
        /// </summary>
        public string Key => Self.Sensor.Name + "(" + Self.Name + ")";

        public SensorPoint(Sensor.Point Self)
        {
            this.Self = Self;
        }

        /// <summary>
        /// Sensor and output names must both match. String points then need string data, and Number
        /// points need data whose text parses as a double, so "21.5" passes and "abc" fails. Array
        /// points accept a string sequence or a string that JSON parses into a list. Any other
        /// format accepts the value.
        /// </summary>
        public bool Hit(Sensor.Value data)
        {
            if (Self.Sensor.Name != data.Sensor) return false;
            if (Self.Name != data.Output) return false;

            if (Self.Type == Sensor.Format.String)
                if (data.Data is not string) return false;

            if (Self.Type == Sensor.Format.Number)
                if (!double.TryParse(data.Data?.ToString(), out var _)) return false;

            if (Self.Type == Sensor.Format.Array)
            {
                if (data.Data is IEnumerable<string>) return true;

                if (data.Data is string s)
                    if (JSON.Into<IEnumerable<object>>(s, JSON.TEXT) != null) return true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Missing sensor or output names become empty strings, and the point is made without a
        /// format.
        /// </summary>
        private static Sensor.Point Build(IProgram.Skd.Block.Variable a) =>
            new(new(a.sensor ?? string.Empty), a.output ?? string.Empty);

        private static Sensor.Point Build(IProgram.Skd.Event.Condition a)
        {
            // The condition's output_type_id is cast directly to Sensor.Format.
            var format = (Sensor.Format)a.output_type_id;
            return new(new(a.sensor), format, a.output);
        }

        private static Sensor.Point Build(IProgram.Skd.Interaction.Arguments a) =>
            new(new(a.sensor ?? string.Empty), a.output ?? string.Empty);

        public SensorPoint(IProgram.Skd.Block.Variable a) : this(Build(a)) { }
        public SensorPoint(IProgram.Skd.Event.Condition a) : this(Build(a)) { }
        public SensorPoint(IProgram.Skd.Interaction.Arguments a) : this(Build(a)) { }

        public void Deconstruct(out Sensor.Point Self)
        {
            Self = this.Self;
        }
    }

    record EvaluationEvent : Interaction.IEvaluation
    {
        public Interaction.IElement Self { get; init; }
        public IEnumerable<Sensor.IPoint> Pts { get; init; }

        public EvaluationEvent(Interaction.IElement Self, IEnumerable<Sensor.IPoint> Pts)
        {
            this.Self = Self;
            this.Pts = Pts;
        }

        private static bool HitString(IProgram.Skd.Event.Condition condition, Sensor.Value data)
        {
            var expect = condition.value;
            var actual = data.Data?.ToString();

            if (condition.op == Interaction.Op.EQ) return actual == expect;
            if (condition.op == Interaction.Op.NE) return actual != expect;
            // A null value fails HAS and passes NOTHAS. Any operator not listed here never
            // matches.
            if (condition.op == Interaction.Op.HAS) return actual?.Contains(expect) ?? false;
            if (condition.op == Interaction.Op.NOTHAS) return actual?.Contains(expect) != true;

            return false;
        }

        private static bool HitNumber(IProgram.Skd.Event.Condition condition, Sensor.Value data)
        {
            var expect = Format.Floating(condition.value);
            // When the data is null, actual is null, and the lifted comparisons below make LT, GT,
            // LE and GE false.
            var actual = data.Data?.ToString() is string text ? Format.Floating(text) : null;

            if (condition.op == Interaction.Op.EQ) return actual == expect;
            if (condition.op == Interaction.Op.NE) return actual != expect;
            if (condition.op == Interaction.Op.LT) return actual < expect;
            if (condition.op == Interaction.Op.GT) return actual > expect;
            if (condition.op == Interaction.Op.LE) return actual <= expect;
            if (condition.op == Interaction.Op.GE) return actual >= expect;

            return false;
        }

        private static bool HitArray(IProgram.Skd.Event.Condition condition, IEnumerable<string>? actual)
        {
            var expect = condition.value;

            // Only HAS and NOTHAS apply to arrays. They test exact membership of the expected
            // string.
            if (condition.op == Interaction.Op.HAS)
            {
                if (actual == null) return false;
                return actual.Contains(expect);
            }

            if (condition.op == Interaction.Op.NOTHAS)
            {
                if (actual == null) return true;
                return !actual.Contains(expect);
            }

            return false;
        }

        private static bool HitArray(IProgram.Skd.Event.Condition condition, Sensor.Value data)
        {
            if (data.Data is IEnumerable<string> value) return HitArray(condition, value);
            if (data.Data is string text)
            {
                var list = JSON.Into<IEnumerable<string>>(text, JSON.TEXT);
                // Text that does not parse as a JSON string list fails both HAS and NOTHAS.
                return list == null ? false : HitArray(condition, list);
            }
            return false;
        }

        private static bool Hit(IProgram.Skd.Event.Condition condition, Sensor.Value data)
        {
            // Ids 1, 2 and 3 choose the string, number and array comparisons. Any other id never
            // matches.
            if (condition.output_type_id == 1) return HitString(condition, data);
            if (condition.output_type_id == 2) return HitNumber(condition, data);
            if (condition.output_type_id == 3) return HitArray(condition, data);

            return false;
        }

        /// <summary>
        /// All conditions must hold. For each condition, the first batch value with the same sensor
        /// and output is tested. A missing value or a failed test returns without emitting
        /// anything. Values are keyed by sensor/output, so repeated conditions on one output
        /// contribute one value. An empty condition list emits nothing.
        /// </summary>
        public void Hit(IContext o, Sensor.Batch a)
        {
            var dict = new Dictionary<string, Sensor.Value>();
            foreach (var condition in Self.Event.condition_list)
            {
                if (o.Cancelled()) return;
                var data = a.List.FirstOrDefault(
                        item => item.Sensor == condition.sensor &&
                                item.Output == condition.output);
                if (data == default) return;
                if (!Hit(condition, data)) return;
                dict.TryAdd(data.Sensor + "/" + data.Output, data);
            }
            if (dict.Any())
            {
                var by = new InteractionTriggered(a.Id, Self);
                o.Emit(
                    new SensorTriggered(by, dict.Values));
            }
        }

        public void Deconstruct(out Interaction.IElement Self, out IEnumerable<Sensor.IPoint> Pts)
        {
            Self = this.Self;
            Pts = this.Pts;
        }

        public EvaluationEvent(Interaction.IElement Self) : this(
            Self: Self,
            Pts: Enumerable.Empty<Sensor.IPoint>())
        {
            // The points are derived lazily from the event's conditions, replacing the empty list
            // passed to the chained constructor.
            Pts = this.Self
                .Event
                .condition_list
                .Select(condition => new SensorPoint(condition));
        }
    }

    record EvaluationSensor : Interaction.IEvaluation
    {
        public Interaction.IElement Self { get; init; }
        public IEnumerable<Sensor.IPoint> Pts { get; init; }

        public EvaluationSensor(Interaction.IElement Self, IEnumerable<Sensor.IPoint> Pts)
        {
            this.Self = Self;
            this.Pts = Pts;
        }

        /// <summary>
        /// The first batch value that any point accepts triggers the interaction, and only that
        /// value is sent.
        /// </summary>
        public void Hit(IContext o, Sensor.Batch a)
        {
            var data = a.List.FirstOrDefault(
                    item => Pts.Any(
                        pt => pt.Hit(item)));
            if (data != default)
            {
                var by = new InteractionTriggered(a.Id, Self);
                o.Emit(
                    new SensorTriggered(by, new[] { data }));
            }
        }

        public void Deconstruct(out Interaction.IElement Self, 
            out IEnumerable<Sensor.IPoint> Pts)
        {
            Self = this.Self;
            Pts = this.Pts;
        }

        public EvaluationSensor(Interaction.IElement self, Program.IElement elem)
            : this(
                Self: self,
                Pts: Enumerable.Empty<Sensor.IPoint>())
        {
            // For ShowFormat, the points are the format variables of the target block. If the
            // block or its list is missing, the points stay empty.
            if (Self.Schema.todo.action == Interaction.Type.ShowFormat)
            {
                var blk = elem.Block(Self.Schema.then.block_id);
                var list = blk?.Schema.argument
                    ?.format_variable_list
                    ?.Select(va => new SensorPoint(va));
                Pts = list ?? Pts;
            }

            if (Self.Schema.todo.action == Interaction.Type.SpeakContents)
            {
                var list = Enumerable.Empty<SensorPoint>();

                var blk = elem.Block(Self.Schema.then.block_id);
                // For each content item, the speech variables are followed by its format
                // variables, or the format variables alone when there are no speech variables. The
                // results are then deduplicated by Key.
                var points = blk?.Schema.argument
                    ?.content_list
                    ?.SelectMany(item =>
                        item.speech_format_variable_list?.Select(va => new SensorPoint(va))
                            .Concat(item.format_variable_list?.Select(va => new SensorPoint(va)) ??
                                    list) ??
                        item.format_variable_list?.Select(va => new SensorPoint(va)) ??
                        list)
                    .DistinctBy(pt => pt.Key);

                Pts = points ?? Pts;
            }

            if (!Pts.Any())
                Pts = new[] { new SensorPoint(Self.Schema.todo.args) };
        }
    }
    #endregion

#pragma warning restore CA2255
#pragma warning restore IDE1006
}
