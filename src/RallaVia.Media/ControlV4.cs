/*
 * Drives playback of a program schedule as one lock-guarded state machine. Public calls and app
 * events change shared fields and cancel contexts, and the loop started by Play(o, schedule)
 * reacts on its next pass. The contexts nest by lifetime: running spans a whole run, looping spans
 * one loop pass and drawing spans one content item. While locking or pausing stays uncancelled,
 * the loop waits instead of playing. Played and stopped events feed heartbeat replies, and a
 * repeated play of the same id is not reported twice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RallaVia.Media;

using static IProgram;

internal record ControlV4: Program.IControl, IComponent
{
    /// <summary>
    /// A context counts as active only while it is not cancelled. A null field reads as cancelled
    /// through ?? true, so an unset lock or pause means not locked or not paused.
    /// </summary>
    internal IContext?                 running,
                                       looping,
                                       drawing,
                                       locking,
                                       pausing;
    internal Render.IControl?          render;
    /// <summary>
    /// prev is the content drawn before Current. next replaces the schedule root on the loop's next
    /// pass, and book moves into next on that pass.
    /// </summary>
    internal Program.IElement?         prev,
                                       next,
                                       book;

    /// <summary>
    /// Trigger of the latest jump, booking or hide. Draw passes what Set(null) returns into
    /// ProgramPlayed and the item's Play, while ends report whatever it holds when they fire.
    /// </summary>
    readonly IContext.Atomic<SensorTriggered?>
                                       triggered
                                                = new(null);
    /// <summary>
    /// Id last reported to the heartbeat; reset to 0 by ProgramStopped.
    /// </summary>
    readonly IContext.Atomic<ulong>    reported
                                                = new(0ul);

    public ControlV4 () { }

    /// <summary>
    /// Lets Play(o, proj), which runs outside the lock, record under the lock the group it descends
    /// into as Playing.
    /// </summary>
    internal Program.IElement play
    {
        set { lock(this) { Playing = value; } }
    }

    public Program.ISchedule?    Schedule { get; set; }
    public Program.IElement?     Playing  { get; set; }
    public Program.IElement?     Current  { get; set; }

    public void Drop(IContext o)
    {
        lock(this)
        {
            // Nothing more to drop when playback never started or is already stopped (locked).
            if((running?.Cancelled()??true) && Playing is null) { Schedule = null; return; }

            Stop(o);
            triggered.Set(null);
            Schedule = null;
            // Stop leaves Schedule and the lock in place, so a drop clears both itself.
            locking?.Cancel();

            o.Emit(
                    TaskScheduler.Default,
                    new ProgramDropped());
        }
    }
    public void Lock(IContext o, string reason)
    {
        lock(this)
        {
            // An active lock is kept; a second call with another reason does not replace it.
            if(!(locking?.Cancelled()??true)) return;

            // Stop keeps Schedule, so Back can restart the same schedule later.
            locking = IContext.Emit(o, new ProgramLocked(reason));
            Stop(o);
        }
    }
    public void Back(IContext o)
    {
        lock(this)
        {
            // Only an active lock is released; Play(o) can then restart the kept schedule, since
            // Stop cancelled running.
            if(locking?.Cancelled()??true) return;

            locking?.Cancel();
            o.Emit(new ProgramUnlocked());
            Play(o);
        }
    }
    public void Hide(IContext o,
                     (SensorTriggered? e, TimeSpan a) parm)
    {
        lock(this)
        {
            // Hiding needs a loop pass in progress and no pause already pending.
            if(looping?.Cancelled()??true) return;
            if(!(pausing?.Cancelled()??true)) return;

            // The pause is made from the current pass and cancels itself after parm.a, so the
            // loop's render.Lock wait can end without another call. Cancelling drawing ends the
            // item on screen now.
            pausing = looping!.Context();
            pausing.Cancel(parm.a);

            triggered.Set(parm.e);

            drawing?.Cancel();
            o.Emit(new ProgramMinimizing(parm.a));
        }
    }
    public void Hide(IContext o, SensorTriggered? e)
    {
        // Example: with idle_seconds_play_program set to 30 the pause lasts 30 s; with no trigger
        // or no value it lasts 60 s.
        var a = TimeSpan.FromSeconds(
                    e?.Base.Elem.Schema.todo.args.idle_seconds_play_program
                    ??60);
        Hide(o, (e, a));
    }
    public void Stop(IContext o)
    {
        lock(this)
        {
            // A run cancelled from outside (its schedule closed) still resets and reports.
            if((running?.Cancelled()??true) && Playing is null) return;

            // Schedule is left in place so Play(o) or Back can start it again.
            running?.Cancel();

            Playing = null;
            Current = null;
            book = null;
            prev = null;
            next = null;
            o.Emit(TaskScheduler.Default, new ProgramStopped());
        }
    }
    public void Play(IContext o)
    {
        lock(this)
        {
            // Proceeds when no run is active or a pause is pending; in the paused case the whole
            // schedule starts over, which cuts the pause short.
            if(!(running?.Cancelled()??true)
                    && (pausing?.Cancelled()??true))
                return;

            if(Schedule is null) return;

            Play(o, Schedule);
        }
    }
    public void Play(IContext o, Program.ISchedule skditem)
    {
        lock(this)
        {
            // The render control is fetched here because the loop's pause wait needs it.
            render = o.Get<Render.IControl>();

            running?.Cancel();
            // o is rebound to the context emitted for ProgramPlaying, and running keeps it so Stop
            // and later Play calls can cancel this run.
            running = o = IContext.Emit(o, new ProgramPlaying(skditem));

            Schedule = skditem;

            Current = null;
            Playing = null;
            book = null;
            prev = null;
            next = null;
        }
        // The loop runs outside the setup lock; each pass takes the lock only to choose what to
        // play and returns the task to await.
        o.Loop(() =>
        {
            lock(this)
            {
                // A lock is checked before a pause, and both return a wait instead of playing, so
                // the pass after the wait checks again.
                if(!(locking?.Cancelled()??true))
                    return locking!.Wait();

                if(!(pausing?.Cancelled()??true))
                    return render!.Lock(pausing!);

                // Each pass gets a fresh looping context, and jumps cancel it to end the pass
                // early.
                looping?.Cancel();
                looping = o.Context();

                // Example: a jump to B sets next = B and book = null, so this pass plays B and the
                // one after plays the root. After Next(C), the next pass plays next or the root
                // and moves C into next, and the pass after that plays C.
                Playing = next??skditem.Elem;
                next = book;
                book = null;

                return Play(looping, Playing);
            }
        });
    }
    public void Play(IContext o, 
                     (SensorTriggered? a, ulong? b) parm)
    {
        lock(this)
        {
            if(running?.Cancelled()??true) return;

            if(Schedule is null) return;

            // A null result from Child ends the call without a jump.
            var elm = Schedule.Elem.Child(parm.b);
            if(elm is null) return;

            Play(o, (parm.a, elm));
        }
    }
    public void Play(IContext o,
                     (SensorTriggered? a, Program.IElement b) parm)
    {
        lock(this)
        {
            if(running?.Cancelled()??true) return;

            var id1 = Current?.Schema.id;
            var id2 = parm.b.Schema.id;
            // A repeat request for the item already showing is ignored unless the trigger's
            // element asks for replay.
            if(id1 == id2 && !(parm.a?.Base.Elem?.Schema.todo
                               .args.replay??false))
                return;

            // A jump discards any booking and cancels the current pass, so the loop's next pass
            // starts parm.b at once.
            book = null;
            next = parm.b;
            triggered.Set(parm.a);

            looping?.Cancel();
        }
    }
    public void Home(IContext o, SensorTriggered? e)
    {
        lock(this)
        {
            if(running?.Cancelled()??true) return;

            if(Schedule is null) return;

            var elm = Schedule.Elem.Home;
            if(elm is null) return;
            Play(o, (e, elm));
        }
    }
    public void Next(IContext o,
                     (SensorTriggered? a, ulong? b) parm)
    {
        lock(this)
        {
            if(running?.Cancelled()??true) return;

            if(Schedule is null) return;

            var elm = Schedule.Elem.Child(parm.b);

            Next(o, (parm.a, elm));
        }
    }
    public void Next(IContext o,
                    (SensorTriggered? a, Program.IElement? b) parm)
    {
        lock(this)
        {
            // Booking needs an item on screen, because that item's duration times the switch.
            if(Current is null) return;
            if(running?.Cancelled()??true) return;
            if(Schedule is null) return;
            if(parm.b is null) return;

            book = parm.b;
            triggered.Set(parm.a);
            // The drawing is cancelled after the current item's Duration rather than now, so that
            // item finishes first.
            drawing?.Cancel(Current.Duration);

            o.Emit(new ProgramBooking(parm.b));
        }
    }
    public void Prev(IContext o, SensorTriggered? e)
    {
        lock(this)
        {
            if(running?.Cancelled()??true) return;
            // prev is set by Draw; going back is a normal jump, so the replay check applies to it.
            if(prev is null) return;

            Play(o, (e, prev!));
        }
    }
    public void Show(IContext o,
                     (SensorTriggered? a, Program.IElement b) parm)
    {
        Program.ISchedule schedule;
        lock(this)
        {
            // An overlay attaches only to an item being drawn, and its context is taken from
            // drawing through Next.
            if(drawing?.Cancelled()??true) return;
            if(Schedule is null) return;

            schedule = Schedule;
            o = o.Next(drawing!);
            o = IContext.Emit(o, new ProgramShowed(Schedule, parm.b,
                                                   parm.a));
        }

        // The overlay runs outside the lock, so other calls are not blocked while it is shown.
        parm.b.Show(o, parm.a).ContinueWith(_ =>
        {
            // Dialog marks this end as belonging to the overlay, not to a scheduled item. The
            // schedule is the one it was shown in, even if a drop has cleared it since.
            o.Emit(new ProgramEnded(schedule,
                                    parm.b,
                                    triggered.Get())
                   { Dialog = true });
        });
    }
    public void Setup(IExpress app)
    {
        // Display changes resume playback; monitor off, cleanup and device termination drop it.
        app.On<DisplayChanged>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    Play(o);
                });
        app.On<MonitorOff>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    Drop(o);
                });
        app.On<ProgramBeginning>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    Play(o, e.Data.Current);
                });
        app.On<ProgramCleaned>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    Drop(o);
                });
        app.On<DeviceTerminated>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    Drop(o);
                });
        app.On<LicenseExpired>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    // An expired license locks only when the device solution uses the premise
                    // option; a required license always locks.
                    bool premise = o.Cfg<DeviceSolution>()
                                    .Find(o)?
                                    .Use(IExpress.Premise)
                                    ?? false;
                    if(!premise) return;

                    o.Get<Program.IControl>()
                     .Lock(o, "license expired");
                });
        app.On<LicenseRequired>(
                (_, e) =>
                {
                    var o = app.Context(e);
                    o.Get<Program.IControl>()
                     .Lock(o, "license required");
                });
        app.On<ProgramPlayed>(TaskScheduler.Default,
                (_, e) =>
                {
                    var id = e.Data.Elem.Schema.id;
                    // The send is skipped when Set returns true with last equal to this id.
                    // Example: two ProgramPlayed events for id 7 in a row send one reply, and
                    // ProgramStopped resets the id to 0.
                    if(reported.Set(id, out var last) && last == id)
                        return Task.CompletedTask;

                    var o = app.Context(e);
                    return Send(o);
                });
        app.On<ProgramStopped>(
                (_,e) =>
                {
                    var o = app.Context(e);
                    reported.Set(0ul);
                    return Send(o);
                });
    }
    /// <summary>
    /// Walks down from proj until something is drawn. A content item is drawn, a Home redirects to
    /// its element, and a group with no children is drawn itself. A single child is descended into,
    /// and several children are looped over, each in its own context cancelled after its Duration.
    /// </summary>
    async Task Play(IContext o, Program.IElement proj)
    {
        do
        {
            if(proj.Type == Program.Type.Content)
            {
                await Draw(o, proj);
                break;
            }

            var home = proj.Home;
            if(home is not null)
            { proj = home; continue; }

            var child = proj.Children;
            if(child is null || !child.Any())
            {
                await Draw(o, proj);
                break;
            }

            // Groups passed on the way are recorded as Playing; drawn items are recorded in
            // Current by Draw.
            play = proj;
            if(child.Count() == 1)
            { proj = child.First(); continue; }

            await o.Loop(child, async prog =>
            {
                var _o = o.Context();
                _o.Cancel(prog.Duration);
                await Play(_o, prog);
            }); break;
        }while(true);
    }
    Task Draw(IContext o, Program.IElement prog)
    {
        lock(this)
        {
            // A drop clears Schedule, and then nothing is drawn.
            if(Schedule is null) return Task.CompletedTask;

            var schedule = Schedule;
            var trigger = triggered.Set(null);

            // prev receives the item that was on screen, which Prev returns to.
            prev = Current;
            Current = prog;

            // Cancelling the old drawing ends the previous item before the new one replaces it;
            // Hide, Next and Show all act through this field.
            drawing?.Cancel();
            drawing = o = IContext.Emit(o, new ProgramPlayed(Schedule,
                                                   prog, trigger));

            // With a follow-up queued, the item is capped at its Duration so the loop can move on.
            if(next is not null) o.Cancel(prog.Duration);

            // The end names the schedule the item was played in, even if a drop has cleared it since.
            return Current.Play(o, trigger).ContinueWith(_ =>
            {
                o.Emit(new ProgramEnded(schedule, prog,
                                        triggered.Get()));
            });
        }
    }
    /// <summary>
    /// Used by the ProgramPlayed and ProgramStopped handlers, which return its task.
    /// </summary>
    Task Send(IContext o)
        => o.Get<Heartbeat.IControl>().Reply(o, this);
}
