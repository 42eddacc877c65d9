/*
 * Plays a schedule of programs on screen and moves between them when asked. Play with a Schedule
 * starts a background loop. Each pass of that loop waits out any active lock, shows the program in
 * Played, then promotes a pending Booking to Played. The Play, Next and Stop overloads steer the
 * loop by setting Booking and by cancelling the Running, Looping, Drawing, Locking or Suspending
 * contexts under lock(this). Draw creates one Viewable per block, and each Viewable runs its own
 * loop that walks a playlist's items through a Loopable cursor. The nested component records turn
 * app events into Play, Stop and heartbeat calls.
 */
namespace RallaVia;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using IProgram.Skd;
using static IProgram.Skd.Interaction;
using IProgram4.CMS;

public class Player3 : IPlayer3, IComponent
{
    /// <summary>
    /// Registers the nested components so their event handlers are wired when the app sets this
    /// player up.
    /// </summary>
    public void Setup(IExpress app)
    {
        app.Service(new ScheduleComponent());
        app.Service(new DisplayComponent());
        app.Service(new ReportComponent());
        app.Service(new DeviceComponent());
        app.Service(new Offline());
    }
    /// <summary>
    /// Running belongs to the schedule loop, and a null or cancelled Running means stopped. Looping
    /// covers one loop pass, Drawing covers the program on screen, LockingContext is held while a
    /// lock stop is active, and SuspendContext is held while a hide is active.
    /// </summary>
    public IContext Running, Looping, Drawing, LockingContext, SuspendContext;
    public IContext? Locking
    {
        // Monitor locks are reentrant, so methods that already hold lock(this) can still use these
        // accessors.
        get { lock (this) return LockingContext; }
        set { lock (this) LockingContext = value; }
    }
    public IContext? Suspending
    {
        get { lock (this) return SuspendContext; }
        set { lock (this) SuspendContext = value; }
    }
    /// <summary>
    /// Holds the trigger that caused the pending program. Draw takes it and clears it with
    /// Set(null), then passes it on as the reason for ProgramPlayed and for the blocks.
    /// </summary>
    public readonly Cache<Trigger?> BY = new();
    /// <summary>
    /// Maps block id to the Viewable of the program now drawn. Draw replaces the whole map, and
    /// Play with a Schedule empties it.
    /// </summary>
    public IImmutableDictionary<ulong, Viewable> Blocks = ImmutableDictionary<ulong, Viewable>.Empty;
    public IEnumerable<Program>? Children => Root?.Children;
    public readonly Model Value = new();
    public Schedule? Schedule
    {
        get { lock (this) return Value.Schedule; }
        set { lock (this) Value.Schedule = value; }
    }
    public Program? Previous
    {
        get { lock (this) return Value.Previous; }
        set { lock (this) Value.Previous = value; }
    }
    public Program? Current
    {
        get { lock (this) return Value.Current; }
        set { lock (this) Value.Current = value; }
    }
    public Program? Booking
    {
        get { lock (this) return Value.Booking; }
        set { lock (this) Value.Booking = value; }
    }
    /// <summary>
    /// Looks for the Root progitem_list entry with index 0 and returns the child program whose id
    /// equals that entry's prog_id. It returns null when either one is missing.
    /// </summary>
    public Program? Default => Root?.progitem_list?.FirstOrDefault(a => a.index == 0)?.prog_id is ulong find ? Children?.FirstOrDefault(child => child.id == find) : null;
    public Program? Played
    {
        get { lock (this) return Value.Played; }
        set { lock (this) Value.Played = value; }
    }
    public Program? Root => Schedule?.Program;
    public record Offline : IComponent
    {
        public void Setup(IExpress App)
        {
            // When the license expires, the player is stopped only if the device solution's
            // Use(IExpress.Premise) is true. It is stopped with a lock, so Play can resume the
            // kept schedule later.
            App.On<LicenseExpired2>((_, e) =>
            {
                IContext o = App.Context(e);
                if (o.Cfg<DeviceSolution>().Find(o)?.Use(IExpress.Premise) != true) return;
                o.Service<IPlayer3>().Stop(o, new IPlayer3.LockOptions("license expired"));
            });
            // The offline countdown always locks playback, whatever the device solution says.
            App.On<LicenseRequired2>((_, e) =>
            {
                IContext o = App.Context(e);
                o.Service<IPlayer3>().Stop(o, new IPlayer3.LockOptions("offline countdown"));
            });
        }
    };
    public record Lock<V>
    {
        public V? H;
        public V? Value
        {
            get { lock (this) return H; }
            set { lock (this) H = value; }
        }
    }
    public record Model
    {
        /// <summary>
        /// Read and written only through the Player3 properties, which take lock(this).
        /// </summary>
        public Schedule? Schedule;
        public Program? Previous, Current, Booking, Played;
        public void Clear()
        {
            Schedule = null;
            Previous = Current = Booking = Played = null;
        }
    }
    /// <summary>
    /// Set returns the value it replaced, so a caller can take the value and clear it in one locked
    /// step.
    /// </summary>
    public record Cache<V>
    {
        public V? Value;
        public V? Get()
        {
            lock (this) return Value;
        }
        public V? Set(V? value)
        {
            lock (this)
            {
                V? prev = Value;
                Value = value;
                return prev;
            }
        }
    }
    public bool Stopped()
    {
        // A lock stop also sets Running to null, so a locked player counts as stopped.
        lock (this) return Running?.Cancelled() ?? true;
    }
    public bool Playing()
    {
        return !Stopped();
    }
    public void Stop(IContext o, IPlayer3.DropOptions a)
    {
        lock (this)
        {
            // Unlike a lock, a drop clears the model and schedule, so Back cannot restart
            // playback; only a new Schedule can. A schedule stopped by a lock is dropped too.
            if (Running == null && Value.Schedule == null) return;
            // Cancelling Locking also releases a loop that is held in Wait(Locking).
            Locking?.Cancel();
            Running?.Cancel();
            Running = null;
            Value.Clear();
        }
        o.Emit(new ProgramStopped(a.Reason));
    }
    public void Stop(IContext o, IPlayer3.LockOptions a)
    {
        lock (this)
        {
            // A lock that is still active, or a player that is not running, makes this call do
            // nothing. Repeated lock requests therefore emit ProgramStopped only once.
            if (Locking?.Cancelled() == false) return;
            if (Running?.Cancelled() ?? true) return;
            Locking?.Cancel();
            // A fresh Locking context is kept and the Schedule is not cleared. A later Play(o)
            // cancels the lock, and Back then starts a new loop on the same schedule.
            Locking = o.Context();
            Running?.Cancel();
            Running = null;
        }
        o.Emit(new ProgramStopped(a.Reason));
    }
    public void Stop(IContext o, IPlayer3.HideOptions a)
    {
        lock (this)
        {
            // Only the first hide counts until Draw or Back clears Suspending. Suspending is a
            // child of the current pass, and its cancel is timed for after the given duration.
            // Cancelling Drawing ends the program on screen, and Draw then waits on Suspending. If
            // there is no Looping, Suspending stays null and no wait follows.
            if (Suspending == null)
            {
                TimeSpan duration = a.Duration;
                o.Emit(new ProgramSuspending(duration));
                Suspending = Looping?.Context();
                Drawing?.Cancel();
                Suspending?.Cancel(duration);
            }
        }
    }
    public void Back(IContext o)
    {
        lock (this)
        {
            // Ends a hide early. A restart happens only when Running is null after a lock stop. If
            // the lock is still active, the new loop waits on Locking until Play(o) cancels it.
            if (Suspending != null) Suspending?.Cancel();
            if (Running != null) return;
            if (Schedule == null) return;
            Play(o, Schedule);
        }
    }
    public void Play(IContext o)
    {
        lock (this)
        {
            // Clears the lock before Back, so a player stopped by a lock can restart.
            if (Locking != null)
            {
                Locking?.Cancel();
                Locking = null;
            }
            Back(o);
        }
    }
    public void Play(IContext o, Schedule skditem)
    {
        IContext running;
        lock (this)
        {
            // The old loop ends because its Running context is cancelled. Played is reset, so the
            // first pass of the new loop shows nothing and just promotes Root from Booking to
            // Played. Program.Empty is used when the schedule has no Root.
            Running?.Cancel();
            running = Running = o.Context();
            Schedule = skditem;
            Played = null;
            Blocks = Blocks.Clear();
            Play(o, Root ?? Program.Empty, null);
        }
        // The loop runs outside the lock and on the Running context taken inside it, so it ends
        // when a later Play or Stop cancels that context.
        Loop(running, async (a) =>
        {
            // Holds the loop while a lock is active. An example: Play with a Schedule arrives
            // during an offline lock, and the new loop waits here until Play(o) or a drop cancels
            // Locking.
            if (Locking?.Cancelled() == false)
            {
                await Wait(Locking);
                Locking = null;
            }
            lock (this)
            {
                // Each pass gets a new Looping. Play with a program cancels it to cut the current
                // show short.
                Looping?.Cancel();
                Looping = a.Context();
            }
            // The license is checked before every show. If Validate throws, Loop emits the
            // exception and starts another pass.
            if (Played != null)
            {
                await a.Service<ILicense2>().Validate(a);
                await Show(Looping, Played);
            }
            // A booking made during the show replaces Played. Without one, the same program is
            // shown again on the next pass.
            if (Booking != null)
            {
                Played = Booking;
                Booking = null;
            }
        });
    }
    public void Play(IContext o, ulong prog, Trigger by, IPlayer3.Options options)
    {
        lock (this)
        {
            // While a hide is active, requests are ignored. Only direct children of Root are
            // searched, and replaying the current program needs options.Replay.
            if (Suspending != null) return;
            Program? program = Children?.FirstOrDefault(child => child.id == prog);
            if (program == null) return;
            if (options.Replay != true && Current?.id == prog) return;
            Play(o, program, by);
        }
    }
    public void Play(IContext o, Program prog, Trigger? by)
    {
        lock (this)
        {
            Trigger? prev = BY.Get();
            // A second call carrying the same trigger Id is ignored until Draw takes BY. A null
            // trigger always goes through.
            if (prev != null && by != null && prev.Id == by.Id) return;
            BY.Set(by);
            Booking = prog;
            // Each block now on screen is stopped with the trigger. Looping is then cancelled so
            // the loop can move on to the booking.
            if (by != null) foreach (Viewable view in Blocks.Values) view.Stop(o, by);
            Looping?.Cancel();
            o.Emit(new ProgramPlaying(prog));
        }
    }
    public void Next(IContext o, ulong prog)
    {
        // Unlike Play, this call does not wait for the current program to finish. It books the
        // program and delays the cancel of Drawing by Current's duration. An example:
        // Current.duration is 30, so Drawing is cancelled after 30 s and ProgramBooking carries 30
        // s. With no Current, the delay is zero.
        Program? program = Children?.FirstOrDefault(child => child.id == prog);
        if (program == null) return;
        lock (this)
        {
            TimeSpan dx = TimeSpan.FromSeconds(Current?.duration ?? 0);
            Booking = program;
            Drawing?.Cancel(dx);
            o.Emit(new ProgramBooking(dx, program));
        }
    }
    public void Next(IContext o)
    {
        // Ends the program on screen at once. The loop then shows the booking, or shows Played
        // again if there is no booking.
        lock (this) Drawing?.Cancel();
    }
    public void Prev(IContext o, Trigger by)
    {
        // Replay is set so the old program plays even if its id equals Current's. A Previous
        // program that is not a direct child of Root is not found and is ignored.
        if (Previous != null) Play(o, Previous.id, by, new() { Replay = true });
    }
    public IPlayer3.View Find(Block block)
    {
        // The indexer throws KeyNotFoundException when the block is not part of the program drawn.
        lock (this) return Blocks[block.id];
    }
    /// <summary>
    /// This is async void, so the caller returns at the first await. Each pass runs on a new child
    /// context. Cancellation exceptions are swallowed, other exceptions are emitted, and the loop
    /// keeps going until o is cancelled.
    /// </summary>
    static async void Loop(IContext o, Func<IContext, Task> cb)
    {
        while (!o.Cancelled()) try { await cb(o.Context()); }
            catch (OperationCanceledException) { }
            catch (Exception e) { o.Emit(e); }
    }
    public async Task Show(IContext o, Program prog, TimeSpan duration)
    {
        // A duration of zero or less skips the program. Otherwise o is cancelled after the
        // duration, which limits this program's show.
        if (duration > TimeSpan.Zero)
        {
            o.Cancel(duration);
            await Show(o, prog);
        }
    }
    public async Task Show(IContext o, Program prog)
    {
        // Any program with blocks, a back color, back media or no children is drawn as a leaf.
        if (prog.block_list.Count > 0) await Draw(o, prog);
        else if (prog.back_color != null) await Draw(o, prog);
        else if (prog.back_media_id.HasValue) await Draw(o, prog);
        else if ((prog.Children?.Count() ?? 0) == 0) await Draw(o, prog);
        else if (prog.prog_type_id != 3)
        {
            // A container that is not type 3 plays its children in turn. An example: two children
            // of 10 s and 20 s are each shown on a child context limited to its own duration, 30 s
            // in all. A single child shares o and has no limit.
            foreach (Program inner in prog.Children!)
            {
                if (o.Cancelled()) break;
                if (prog.Children!.Count() > 1)
                {
                    TimeSpan progDur = TimeSpan.FromSeconds(inner.duration);
                    await Show(o.Context(), inner, progDur);
                } else
                {
                    await Show(o, inner);
                }
            }
        }
        else if (Default != null) await Show(o, Default);
        else await Draw(o, prog);
    }
    public async Task Draw(IContext o, Program prog)
    {
        Trigger? reason = BY.Set(null);
        // OrderBy is stable, so blocks of type 3 come first and the rest keep their order.
        IImmutableList<Block> order = prog.block_list.OrderBy(block => block.block_type_id == 3 ? 0 : 1).ToImmutableList();
        // If any block is marked only, just those blocks are shown. Otherwise every block not
        // marked skip is shown. An example: A of type 3, B marked only and C marked skip give the
        // display {B}. ToImmutableDictionary throws when two blocks share an id.
        bool only = order.Any(block => block.only ?? false);
        var display = order.Where(block => only ? block.only ?? false : !block.skip ?? true).Select(block => new Viewable(block, prog)).ToImmutableDictionary(view => view.Block.id);
        lock (this)
        {
            // The old Drawing is cancelled and Current moves to Previous in one locked step, so
            // Prev and Find see matching state.
            Drawing?.Cancel();
            Drawing = o.Context();
            Blocks = display;
            Previous = Current;
            Current = prog;
        }
        // The context returned by IContext.Emit is the one used for the rest of this draw.
        o = IContext.Emit(Drawing, new ProgramPlayed(prog, Schedule, reason));
        Interaction? idle = prog.When.FirstOrDefault(interact => interact.on.evt == IdleTimeout);
        // The idle rule applies only when its args carry an int idle_timeout. ProgramIdled
        // receives a new Trigger with an id from Nanoid.Alphabet(12) and the program's name and id
        // as sensor data.
        if (idle?.on.args?.idle_timeout is int sec)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(sec);
            o.Service<IDevice>().IdleDetect($"prog-idle", timeout).Detect(o, () =>
            {
                var myId = Nanoid.Alphabet(12);
                var myTrigger = new Trigger(idle, myId, new Sensor.Data[] { new("Program", "Name", prog.name), new("Program", "Id", prog.id) });
                o.Emit(new ProgramIdled(prog, myTrigger!));
            });
        }
        Interaction? interacted = prog.When.FirstOrDefault(interact => interact.on.evt == UserInteracted);
        if (interacted != null)
        {
            // User interaction is detected with a fixed one second window. The trigger it emits
            // has the same form as the idle one.
            TimeSpan stay = TimeSpan.FromSeconds(1);
            o.Service<IDevice>().InputDetect($"prog-interact", stay).Detect(o, () =>
            {
                var myId = Nanoid.Alphabet(12);
                var myTrigger = new Trigger(interacted, myId, new Sensor.Data[] { new("Program", "Name", prog.name), new("Program", "Id", prog.id) });
                o.Emit(new ProgramInteracted(prog, myTrigger));
            });
        }
        try
        {
            // Blocks start playing between the area's Draw and Show. Then o.Wait holds until the
            // draw's context is cancelled. Any error other than cancellation is emitted, and the
            // end of the draw still runs.
            IRender3 canvas = o.Service<IRender3>();
            var area = canvas.Find(prog);
            await area.Draw(o);
            foreach (Viewable view in Blocks.Values) view.Play(o, reason);
            await area.Show(o);
            await o.Wait();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { o.Emit(e); }
        // BY now holds a trigger set by a Play call made during this draw, or null if there was
        // none. Close reports whether the whole player has stopped.
        o.Emit(new ProgramEnded(BY.Get()) { Close = Stopped() });
        // After a hide, the loop is held here until Suspending is cancelled, either by its timer
        // from the hide or by Back.
        if (Suspending != null)
        {
            o.Emit(new ProgramSuspended(prog));
            await Wait(Suspending);
            Suspending = null;
        }
    }
    static async Task Wait(IContext o)
    {
        // Swallows cancellation so that a caller waiting on a context simply continues when it
        // ends.
        try { await o.Wait(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { o.Emit(e); }
    }
    public record DisplayComponent : IComponent
    {
        public void Setup(IExpress app)
        {
            app.On<DisplayChanged>((_, e) =>
            {
                IContext o = app.Context(e);
                IPlayer3 player = o.Service<IPlayer3>();
                if (player.Current != null)
                {
                    // Rebooks Current with no trigger, so the trigger check is skipped and the
                    // program is drawn again for the new display.
                    player.Play(o, player.Current, null);
                }
            });
        }
    };
    public record ScheduleComponent : IComponent
    {
        public void Setup(IExpress app)
        {
            app.On<ProgramBeginning>((_, e) =>
            {
                IContext o = app.Context(e);
                IPlayer3 player = o.Service<IPlayer3>();
                // Each ProgramBeginning replaces the schedule and restarts the loop from that
                // schedule's root.
                player.Play(o, e.Data.Current.Schema);
            });
            app.On<ProgramCleaned>((_, e) =>
            {
                IContext o = app.Context(e);
                IPlayer3 player = o.Service<IPlayer3>();
                // A cleaned schedule is dropped, which clears the model, so Back cannot bring it
                // back.
                player.Stop(o, new IPlayer3.DropOptions("")); // drop reason
            });
        }
    };
    public record ReportComponent : IComponent
    {
        /// <summary>
        /// Keeps the id of the last program reported to the heartbeat.
        /// </summary>
        public Atomic Keep = new();
        public record Atomic
        {
            public ulong? value;
            /// <summary>
            /// Returns false when the id is unchanged, so a repeated program sends no second
            /// report.
            /// </summary>
            public bool Exchange(ulong value)
            {
                lock (this)
                {
                    if (this.value == value) return false;
                    this.value = value;
                    return true;
                }
            }
            public void Clear()
            {
                lock (this) this.value = null;
            }
        }
        public void Setup(IExpress app)
        {
            app.On<ProgramPlayed>(TaskScheduler.Default, async (_, e) =>
            {
                // Dummy programs are never reported. An example: plays of 5, 5 and then 7 send
                // reports for 5 and 7 only.
                if (e.Data.Program.dummy == true) return;
                if (Keep.Exchange(e.Data.Program.id))
                {
                    IContext o = app.Context(e);
                    await o.Service<IHeartbeat>().Reply(o, new IHeartbeat.CurrentPlaying());
                }
            });
            app.On<ProgramStopped>(async (_, e) =>
            {
                // Clearing Keep makes the next program played be reported even if it has the same
                // id as before.
                Keep.Clear();
                IContext o = app.Context(e);
                await o.Service<IHeartbeat>().Reply(o, new IHeartbeat.CurrentPlaying());
            });
        }
    };
    public record DeviceComponent : IComponent
    {
        public void Setup(IExpress app)
        {
            app.On<DeviceTerminated>((_, e) =>
            {
                IContext o = app.Context(e);
                IPlayer3 player = o.Service<IPlayer3>();
                // A terminated device drops the schedule. This is a full stop and does not hold it
                // under a lock.
                player.Stop(o, new IPlayer3.DropOptions("device terminated"));
            });
        }
    };
    public record Loopable
    {
        /// <summary>
        /// A cursor over the items of one playlist. Index stays in 0 to Count minus 1 when Count is
        /// above zero, and Step is 1 or -1.
        /// </summary>
        public IEnumerable<Playitem> List = Enumerable.Empty<Playitem>();
        public int Index, Count;
        public int Step = 1;
        public enum Direction
        {
            Backward, Forward
        }
        public Playitem? Find()
        {
            lock (this) return List.ElementAtOrDefault(Index);
        }
        public Playitem? Next()
        {
            Move();
            return Find();
        }
        public bool Playable()
        {
            lock (this) return List.Any(item => item.Playable());
        }
        public bool Forward()
        {
            lock (this) return Step == 1;
        }
        public bool Empty()
        {
            lock (this) return Count == 0;
        }
        public bool Ended()
        {
            // With Count at zero this is false, because Index 0 never equals -1.
            lock (this) return Index == Count - 1;
        }
        public void Move()
        {
            // Adding Count keeps the sum from going negative. An example: Count 3, Index 0 and
            // Step -1 give (0 - 1 + 3) % 3 = 2, which wraps to the last item.
            lock (this) Index = Count == 0 ? 0 : (Index + Step + Count) % Count;
        }
        public void Goto(int index)
        {
            // An example: Goto(-1) with Count 4 gives Math.Abs(3) % 4 = 3, the last item.
            lock (this) Index = Count == 0 ? 0 : Math.Abs(index + Count) % Count;
        }
        public void Goto(Direction dir)
        {
            lock (this) Step = dir == Direction.Forward ? 1 : -1;
        }
        public void Drop(Playitem item)
        {
            lock (this)
            {
                // Removes the first equal item and counts again, and Index is left as it was.
                var list = List.ToList();
                list.Remove(item);
                List = list;
                Count = List.Count();
            }
        }
        public void Play(Playlist list, Func<Playitem, bool> comp)
        {
            lock (this)
            {
                // Loads the filtered items and resets the cursor to the first item going forward.
                List = list.playitem_list.Where(comp).ToList();
                Count = List.Count();
                Index = 0;
                Step = 1;
            }
        }
    }
    public record Playable<V>
    {
        /// <summary>
        /// Three slots: the previous value, the current value and a pending next value.
        /// </summary>
        public V? _Prev, _Curr, _Next;
        public V? Prev()
        {
            lock (this) return _Prev;
        }
        public bool Prev([MaybeNullWhen(false)] out V prev)
        {
            lock (this) return (prev = Prev()) != null;
        }
        public V? Curr()
        {
            lock (this) return _Curr;
        }
        /// <summary>
        /// Moves the current value to the previous slot, clears any pending next value and returns
        /// the value it replaced.
        /// </summary>
        public V? Curr(V? next)
        {
            lock (this)
            {
                _Prev = _Curr;
                _Curr = next;
                _Next = default;
                return _Prev;
            }
        }
        public bool Curr([MaybeNullWhen(false)] out V curr)
        {
            lock (this) return (curr = Curr()) != null;
        }
        public V? Next()
        {
            lock (this) return _Next;
        }
        /// <summary>
        /// Swaps in a pending value and returns the one it replaced.
        /// </summary>
        public V? Next(V? next)
        {
            lock (this)
            {
                V? now = _Next;
                _Next = next;
                return now;
            }
        }
        public bool Next([MaybeNullWhen(false)] out V next)
        {
            lock (this) return (next = Next()) != null;
        }
    }
    /// <summary>
    /// Plays one block of the program on screen. Playing covers the whole block and Looping covers
    /// the current item. Skipped marks an item that Next, Prev or Skip ended, which keeps the item
    /// loop going past the end of the list.
    /// </summary>
    public record Viewable : IPlayer3.View
    {
        public readonly Cache<Trigger?> BY = new();
        public readonly Playable<Playitem> PlayItem = new();
        public readonly Playable<Playlist> Playlist = new();
        public readonly Playlist? Default;
        public readonly Program Root;
        public readonly Block Block;
        public readonly Loopable Loopable = new();
        public IContext? Playing, Looping;
        public bool? Skipped;
        /// <summary>
        /// Returns the matching field for Playitem, Playlist, Block or Program, and null for any
        /// other type.
        /// </summary>
        public override V? Current<V>()
            where V : class =>
            typeof(V) == typeof(Playitem) ? PlayItem.Curr() as V :
            typeof(V) == typeof(Playlist) ? Playlist.Curr() as V :
            typeof(V) == typeof(Block) ? Block as V :
            typeof(V) == typeof(Program) ? Root as V :
            default;
        public override void Stop(IContext o, Trigger by)
        {
            lock (this)
            {
                // Acts only while the block is playing. The trigger is recorded so MediaEnded can
                // report it.
                if (Playing?.Cancelled() == false)
                {
                    BY.Set(by);
                    Playing?.Cancel();
                    o.Emit(new BlockStopped(Block, "interact"));
                }
            }
        }
        public override void Stop(IContext o, string reason)
        {
            if (Playing?.Cancelled() == false)
            {
                Playing?.Cancel();
                o.Emit(new BlockStopped(Block, reason));
            }
        }
        /// <summary>
        /// Restarts the block on a new Playing context. It resumes the current playlist, falls back
        /// to the default one and then to Playlist.Empty.
        /// </summary>
        public override void Play(IContext o, Trigger by)
        {
            lock (this)
            {
                BY.Set(by);
                Playing?.Cancel();
                Playing = o.Context();
            }
            Play(Playing, Playlist.Curr() ?? Default ?? IProgram.Skd.Playlist.Empty);
            Loop(Playing, async (o) =>
            {
                // Walks the items from the current Index. An item that ends on its own stops the
                // pass at the last item or when no item can play. A skipped item moves one Step
                // and continues.
                Playitem? item = Loopable.Find();
                while (item != null)
                {
                    if (o.Cancelled()) return;
                    lock (this)
                    {
                        Looping?.Cancel();
                        Looping = o.Context();
                        Skipped = false;
                    }
                    if (!Looping.Cancelled()) await Show(Looping, item);
                    if (Skipped != true && (Loopable.Ended() || !Loopable.Playable())) break;
                    item = Loopable.Next();
                }
                // After a pass, a booked playlist takes over. An empty list shows the bare block,
                // and a list with no playable item waits before trying again. Otherwise Move wraps
                // the cursor, so Index 2 of 3 goes to 0 for the next pass.
                if (Playlist.Next(out var list)) Play(o, list);
                else if (Loopable.Empty())
                {
                    lock (this)
                    {
                        Looping?.Cancel();
                        Looping = o.Context();
                        Skipped = false;
                    }
                    // Shows the block with no item until something cancels Looping.
                    await Show(Looping);
                }
                else if (!Loopable.Playable())
                {
                    lock (this)
                    {
                        Loopable.Move();
                        Looping?.Cancel();
                        Looping = o.Context();
                        Skipped = false;
                    }
                    try
                    {
                        // The retry wait is read from RALLAVIA_PLAYLISTRETRYDELAY through
                        // Format.Timeval. It defaults to 5 s when the setting is missing or does
                        // not parse.
                        string? retry = o.Get(IExpress.RALLAVIA_PLAYLISTRETRYDELAY);
                        TimeSpan? delay = retry == null ? null : Format.Timeval(retry);
                        await Looping.Wait(delay ?? TimeSpan.FromSeconds(5));
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception e) { o.Emit(e); }
                }
                else Loopable.Move();
            });
        }
        public override void Play(IContext o, Playlist list)
        {
            o.Emit(new BlockPlaying(Block, list));
            // Makes this list current, moves the old list to the previous slot and clears any
            // booked list.
            lock (this) Playlist.Curr(list);
            Loopable.Play(list, item =>
            {
                DateTimeOffset now = DateTimeOffset.Now;
                // Items that cannot play and cannot be retried, and items already expired, are
                // left out with an event each. Now is read again for every item.
                if (!item.Playable() && !item.Retryable())
                {
                    o.Emit(new MediaCorrupted(Block, item));
                    return false;
                }
                if (item.Expired(now))
                {
                    o.Emit(new MediaExpired(Block, item));
                    return false;
                }
                return true;
            });
        }
        public override void Play(IContext o, ulong playlist, Trigger by, IPlayer3.Options options)
        {
            Playlist? list = Block.playlist_list.FirstOrDefault(list => list.id == playlist);
            if (list == null) return;
            // An unknown id is ignored. The current list is not restarted unless Replay is set.
            if (options.Replay != true && Playlist.Curr()?.id == playlist) return;
            Play(o, list);
            // After loading, Goto(-1) points at the last item and cancels the current one. Once
            // that show returns, Ended stops the pass and Move wraps the cursor to the first item
            // of the new list.
            Goto(o, -1, by);
        }
        public override void Next(IContext o, ulong next)
        {
            // Books a playlist for the end of the current pass. An unknown id is ignored and emits
            // nothing.
            Playlist? list = Block.playlist_list.FirstOrDefault(list => list.id == next);
            if (list != null)
            {
                this.Playlist.Next(list);
                o.Emit(new BlockBooking(Block, list));
            }
        }
        public override void Next(IContext o, Trigger by)
        {
            lock (this)
            {
                // Forward mode is set before the skip, so the loop's Next moves Index up by one.
                Loopable.Goto(Loopable.Direction.Forward);
                BY.Set(by);
                Skip(o);
            }
            o.Emit(new MediaForwarding(Block));
        }
        public override void Prev(IContext o, Trigger by)
        {
            lock (this)
            {
                // Backward mode stays set until a forward Next sets it back. Show keeps stepping
                // backward after items that end on their own.
                Loopable.Goto(Loopable.Direction.Backward);
                BY.Set(by);
                Skip(o);
            }
            o.Emit(new MediaBackwarding(Block));
        }
        public override void Skip(IContext o)
        {
            lock (this)
            {
                // Skipped must be set before the cancel, so the item loop does not treat the ended
                // item as the end of the pass.
                Skipped = true;
                Looping?.Cancel();
            }
        }
        public override void Goto(IContext o, int index, Trigger by)
        {
            lock (this)
            {
                // Sets the cursor and ends the current item. The item loop goes on from the new
                // Index after the show returns.
                BY.Set(by);
                Loopable.Goto(index);
                Looping?.Cancel();
            }
        }
        static async void Loop(IContext o, Func<IContext, Task> cb)
        {
            while (!o.Cancelled()) try { await cb(o.Context()); }
                catch (OperationCanceledException) { }
                catch (Exception e) { o.Emit(e); }
        }
        public async Task Show(IContext o)
        {
            // Used when the block has no items. The block view is drawn without an item and stays
            // until the context is cancelled.
            o = IContext.Emit(o, new BlockPlayed(Block));
            try
            {
                IRender3 canvas = o.Service<IRender3>();
                var area = canvas.Find(Root);
                await area.View(Block).Draw(o);
                await o.Wait();
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { o.Emit(e); }
            o.Emit(new BlockEnded(Block));
        }
        public async Task Show(IContext o, Playitem item)
        {
            // A duration of -1 runs until the media's expiration_time. An example: expiry 90 s
            // away emits MediaExpiring for 90 s and cancels then. A past or unparsable time
            // cancels at once. Without expiration_time, no timer is set.
            if (item.duration == -1)
            {
                if (item.Media?.expiration_time != null)
                {
                    DateTimeOffset now = DateTimeOffset.Now;
                    var exp = Format.RFC3339(item.Media.expiration_time) ?? now;
                    var rel = exp - now;
                    // The callback fires on any cancel, so it emits MediaExpired only if the
                    // expiry time has really passed.
                    o.Cancelled(() =>
                    {
                        if (DateTimeOffset.Now < exp) return;
                        o.Emit(new MediaExpired(Block, item)); // in show for accurate expiration
                    });
                    if (rel > TimeSpan.Zero)
                    {
                        o.Emit(new MediaExpiring(rel, Block, item));
                        o.Cancel(rel);
                    } else o.Cancel();
                }
            }
            if (item.duration > 0)
            {
                // The duration is counted per page. An example: duration 10 with 4 pages gives 40
                // s. A page_count that is null or 0 counts as 1.
                uint pages = Math.Max((uint?)item.Media?.page_count ?? 1, 1);
                TimeSpan time = TimeSpan.FromSeconds(item.duration * pages);
                o.Cancel(time);
                o.Emit(new MediaPlaying(time));
            }
            // An item without Media is not drawn, but the checks below still run.
            if (item.Media != null)
            {
                PlayItem.Curr(item);
                await Show(o, item, item.Media);
            }
            if (!item.Playable() && !item.Retryable())
            {
                o.Emit(new MediaCorrupted(Block, item));
                // An item that failed and cannot be retried is removed from the cursor, so it does
                // not come round again.
                Loopable.Drop(item);
            }
            if (Loopable.Forward()) return;
            if (!item.Playable()) return;
            if (Skipped == true) return;
            // In backward mode, a playable item that ended on its own triggers another backward
            // skip. Skipped then keeps the loop going past the list's wrap point.
            Prev(o, null!);
        }
        public async Task Show(IContext o, Playitem item, Media media)
        {
            IPlayer3 player = o.Service<IPlayer3>();
            // Nothing is drawn on a context that is already cancelled. The block's trigger is
            // taken and cleared for MediaPlayed.
            if (o.Cancelled()) return;
            o = IContext.Emit(o, new MediaPlayed(Block, media, Root, BY.Set(null)));
            try
            {
                IRender3 canvas = o.Service<IRender3>();
                var area = canvas.Find(Root);
                await area.View(Block).Draw(o, item);
                // A successful draw clears the corrupt flag. NotReady marks the item corrupt
                // without emitting anything, and OperationFailed also copies its Retrydelay onto
                // the item.
                item.Corrupt(false);
                await o.Wait();
            }
            catch (OperationCanceledException) { }
            catch (NotReady)
            {
                item.Corrupt(true);
            }
            catch (OperationFailed failure)
            {
                item.Retrydelay = failure.Retrydelay;
                item.Corrupt(true);
                o.Emit(failure);
            }
            catch (Exception e)
            {
                item.Corrupt(true);
                o.Emit(e);
            }
            // Reports the trigger set by a stop or skip during the show, whether the player has
            // stopped, and the item's corrupt state.
            o.Emit(new MediaEnded(Block, BY.Get())
            {
                Close = player.Stopped(),
                Corrupted = item.Corrupted()
            });
        }
        public Viewable(Block block, Program root)
        {
            Block = block;
            Root = root;
            // Default is the first playlist flagged is_default and is used when no playlist is
            // current.
            Default = block.playlist_list.FirstOrDefault(playlist => playlist.is_default ?? false);
            foreach (var interaction in block.Then)
            {
                // Interactions that are not for a block are passed over; later block interactions
                // still get their handler.
                if (interaction.then.type != TypeBlock) continue;
                // Start and Stop actions call Play or Stop with the event, then return o.Wait() so
                // the caller can await the context.
                if (interaction.todo.action == Start) interaction.Execute = (o, e) => { Play(o, e); return o.Wait(); };
                else if (interaction.todo.action == Interaction.Stop) interaction.Execute = (o, e) => { Stop(o, e); return o.Wait(); };
            }
        }
    };
}
