/*
 * Models one display block that plays its playlists through a render control and reacts to sensor
 * and interaction triggers. Play starts a loop under a new run context (Running). Each turn first
 * applies any booked playlist switch, then shows the current playlist, draws the block alone when
 * there is no list or it is empty, or waits and retries when nothing in the list can play yet.
 * Switch, Next, Prev, Goto and Stop calls change the shared state under a lock on the block, then
 * cancel the showing item's context (Looping) or the whole run (Running) so the loop moves on.
 * Bind(IContext, SourceV4) fills the playlists, default, background, link and button that playing
 * reads. The nested PlayList keeps a wrapping index and a step direction over its items.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using static RallaVia.IProgram.Skd;
using Variable = RallaVia.Variable;

namespace RallaVia.Media;

// <summary>
// Display block object model implementation, as V4.
// </summary>
internal record BlockV4 : Block.IElement
{
    /// <summary>
    /// Context of the current Play run; Stop sets it to null, and Stop, Next, Prev and Goto do
    /// nothing while it is null or cancelled.
    /// </summary>
    internal IContext Running;
    /// <summary>
    /// Context of the item now showing, or of the block-only display; cancelling it ends that item
    /// early so the loops can step, switch or run a booked action.
    /// </summary>
    internal IContext Looping;
    /// <summary>
    /// Holds one booked playlist switch, run by the Play loop at the start of its next turn rather
    /// than in the middle of an item.
    /// </summary>
    readonly IContext.Atomic<Action> Book = new();
    /// <summary>
    /// The trigger behind the latest change; Show reports it with the next MediaPlayed and clears
    /// it, and MediaEnded reports whatever trigger was set while the item played.
    /// </summary>
    readonly IContext.Atomic<SensorTriggered> Cause = new();

    /// <summary>
    /// Empty until Bind(IContext, SourceV4) replaces it with one PlayList per schema playlist;
    /// lookups by playlist id search it.
    /// </summary>
    internal IEnumerable<Block.IContent> List = new List<Block.IContent>();
    /// <summary>
    /// Filled from outside through When; Bind(IContext) reads it to find the click interactions.
    /// </summary>
    readonly ICollection<Interaction.IElement> whenList = new List<Interaction.IElement>();
    readonly ICollection<Interaction.IElement> thenList = new List<Interaction.IElement>();

    /// <summary>
    /// Layout values are read once from the schema in the constructor and returned unchanged by the
    /// matching properties.
    /// </summary>
    readonly Render.Horizontal? horizontal;
    readonly Render.Vertical? vertical;
    readonly Render.Stretch? stretch;
    readonly Font font;
    readonly Render.Size<int> size;

    public BlockV4(IProgram.Skd.Block Schema, Program.IElement PG)
    {
        this.Schema = Schema;
        this.PG = PG;

        // Each nullable schema value stays null when unset and is otherwise cast to the render
        // enum of the same role.
        horizontal = Schema.horizontal_align is null
            ? default(Render.Horizontal?)
            : (Render.Horizontal?)Schema.horizontal_align.Value;

        vertical = Schema.vertical_align is null
            ? default(Render.Vertical?)
            : (Render.Vertical?)Schema.vertical_align.Value;

        stretch = Schema.stretch is null
            ? default(Render.Stretch?)
            : (Render.Stretch?)Schema.stretch.Value;

        // With no separate font entry, the block schema itself serves as the font.
        font = Schema.font_prop ?? Schema;

        size = new()
        {
            h = Schema.height,
            w = Schema.width,
        };
    }

    public IProgram.Skd.Block Schema { get; init; }
    public Program.IElement PG { get; init; }

    public void Deconstruct(out IProgram.Skd.Block Schema, out Program.IElement PG)
    {
        Schema = this.Schema;
        PG = this.PG;
    }

    public void Stop(IContext o, SensorTriggered e)
    {
        lock (this)
        {
            // Stopping a block that is not running, or is already stopped, emits nothing.
            if (Running?.Cancelled() ?? true)
                return;

            Cause.Set(e);
            Running?.Cancel();
            // Clearing Running makes later Next, Prev and Goto calls return early until Play runs
            // again.
            Running = null;
            o.Emit<BlockStopped>(new(this));
        }
    }

    public void Play(IContext o, SensorTriggered e)
    {
        lock (this)
        {
            Cause.Set(e);
            // A new Play replaces any run already going instead of running beside it.
            Running?.Cancel();
            // The loop below runs under the context returned for BlockPlaying, the same one Stop
            // cancels.
            Running = o = o.Emit<BlockPlaying>(new(this));
            // Each Play starts again from the default playlist, dropping any earlier switch of
            // Content.
            Content = Default;
        }

        o.Loop(() =>
        {
            lock (this)
            {
                // Taking the booked action out and running it under the lock applies a pending
                // switch before Content is read below. Content is then checked in order: null or
                // empty shows the block alone, playable now shows the list, otherwise Wait
                // retries.
                Book.Set(null)?.Invoke();

                // empty --> content --> schedule --> wait

                return Content is null ? Show(o)
                    : Content.Empty() ? Show(o)
                    : Content.Playable(DateTimeOffset.Now) ? Show(o, Content)
                    : Wait(o);
            }
        });
    }

    public void Play(IContext o, (SensorTriggered e, ulong? p) a)
    {
        // Throws NotFound, with a path naming this block and the requested id, when no playlist of
        // this block has that id.
        var list = List.FirstOrDefault(x => x.Schema.id == a.p);
        if (list is null)
            throw new NotFound(o)
            {
                Instance = $"/blocks/{Schema.id}/playlists/{a.p}",
                Detail = "playlist not found",
            };

        Play(o, (a.e, list));
    }

    public void Play(IContext o, (SensorTriggered e, Block.IContent list) a)
    {
        // Unless the trigger's action asks to replay, switching to the playlist already showing
        // does nothing; a null trigger counts as no replay.
        if (a.e?.Base.Elem.Schema.todo.args.replay != true)
            lock (this)
                if (a.list.Schema.id == Content?.Schema.id)
                    return;

        // The switch itself is only booked; a later booking replaces it before it runs, and it
        // runs when the loop's next turn begins.
        Book.Set(() =>
        {
            Content = a.list;
            Cause.Set(a.e);
            o.Emit<BlockSwitching>(new(this) { List = a.list.Schema.name });
        });

        lock (this)
        {
            // Goto(-1) puts the index on the last item (with 4 items, abs(-1 + 4) % 4 = 3), so the
            // pass ends once the cancelled item returns and the loop turns to run the booking.
            // Cancelling Looping also ends a block-only display.
            Content?.Goto(-1);
            Looping?.Cancel();
        }
    }

    public void Home(IContext o, SensorTriggered e)
    {
        // Throws NotFound when no playlist was flagged default, which is also the case before Bind
        // has run.
        var list = Default ?? throw new
            NotFound(o)
            {
                Instance = $"/blocks/{Schema.id}",
                Detail = "default playlist not found",
            };

        Play(o, (e, list));
    }

    public void Next(IContext o, (SensorTriggered e, ulong? p) a)
    {
        // Unlike the playlist Play, nothing here cancels the showing item, so this switch waits
        // until the current pass of the list ends.
        Action book = () =>
        {
            // When no playlist has the id, the current one is kept and BlockSwitching is still
            // emitted.
            Content = List.FirstOrDefault(x => x.Schema.id == a.p) ?? Content;
            Cause.Set(a.e);

            o.Emit<BlockSwitching>(new(this) { List = Content?.Schema.name });
        };

        // A switch still pending, such as the playlist an interaction has just asked for, is
        // applied first, and this one once that playlist's pass ends.
        lock (this)
            Book.Set(Book.Get() is { } pending ? () => { pending(); Book.Set(book); } : book);
    }

    public void Next(IContext o, SensorTriggered e)
    {
        lock (this)
        {
            // Returns without effect when the block is stopped or never played, or has no current
            // playlist.
            if (Running?.Cancelled() ?? true)
                return;

            if (Content is null)
                return;

            // This sets only the step direction; cancelling Looping cuts the current item short,
            // and the Show loop then steps one item ahead.
            Content.Goto(Program.Direction.Next);
            Cause.Set(e);
            Looping?.Cancel();
        }

        o.Emit<BlockForwarding>(new(this));
    }

    public void Prev(IContext o, SensorTriggered e)
    {
        lock (this)
        {
            if (Running?.Cancelled() ?? true)
                return;

            if (Content is null)
                return;

            // The step becomes -1, so after the cut-short item Move goes back one: index 2 of 5
            // becomes (2 - 1 + 5) % 5 = 1.
            Content.Goto(Program.Direction.Prev);
            Cause.Set(e);
            Looping?.Cancel();
        }

        o.Emit<BlockBackwarding>(new(this));
    }

    public void Goto(IContext o, (SensorTriggered, int) a)
    {
        lock (this)
        {
            if (Running?.Cancelled() ?? true)
                return;

            if (Content is null)
                return;

            // Sets the index directly, wrapped to the list: with 4 items, 1 gives 1 and -1 gives
            // 3.
            Content.Goto(a.Item2);
            Cause.Set(a.Item1);
            Looping?.Cancel();
        }

        o.Emit<BlockSwitching>(new(this) { Item = a.Item2 });
    }

    public void Bind(IContext a, SourceV4 root)
    {
        // Each PlayList resolves its items through Find, which looks media up in PG.Root.
        List = Schema.playlist_list.Select(x => new PlayList(x, this)).ToList();

        // A mirroring block links to the program block with that index and gets no background,
        // default or Content of its own, so its Play loop shows the block alone.
        if (Schema.mirror_block_index is not null)
            Link = PG.Block(b => b.Schema.index == Schema.mirror_block_index);
        else
        {
            BG = root.Media(Schema.media_id);

            // The first playlist flagged default becomes both Default and the starting Content;
            // with none flagged, both stay null.
            Default = List.FirstOrDefault(x => x.Schema.is_default == true);
            Content = Default;
        }

        if (Schema.style_id is not null)
        {
            // A style id that matches no style leaves Btn null.
            var s = root.Schema.style_list.FirstOrDefault(find => find.id == Schema.style_id);
            Btn = s is null ? null : new ButtonV4(s, this);
        }
    }

    public void Bind(IContext a)
    {
        // set the on-click interactions

        Clicked = When.Where(i => i.Schema.on.evt == Interaction.Type.BlockClicked).ToList();
    }

    public async Task Draw(IContext o, Program.IContent item)
    {
        // Cancellation of o, the normal end of an item, is swallowed below; any other failure
        // marks the media corrupt and is emitted.
        try
        {
            // The render control finds this program's view and then this block's view to draw the
            // item.
            await o.Get<Render.IControl>().Find(PG).Find(this).Draw(o, item);

            // A successful draw clears a corrupt mark left by an earlier failure.
            item.Media.Corrupt(false);

            await o.Wait();
        }
        catch (OperationCanceledException) { }

        catch (OperationFailed e)
        {
            item.Media.Corrupt(e);
            o.Emit(e);
        }

        catch (Exception e)
        {
            item.Media.Corrupt(e);
            o.Emit(e);
        }
    }

    public async Task Draw(IContext o)
    {
        // Draws the block with no item, then waits on o, the same way an item is held.
        await o.Then(async () =>
        {
            await o.Get<Render.IControl>().Find(PG).Find(this).Draw(o);
            await o.Wait();
        });
    }

    public async Task Show(IContext o, Program.IContent item)
    {
        // An expiry date cuts the item's context at the remaining time. The callback emits
        // MediaExpired only if the date has passed, not when something else ended the item first.
        if (item.Media.Expiration is not null)
        {
            var exp = item.Media.Expiration.Value;
            var rem = exp - DateTimeOffset.Now;

            o.Cancelled(() =>
            {
                if (DateTimeOffset.Now < exp)
                    return;

                o.Emit<MediaExpired>(new(item));
            });

            o.Emit<MediaExpiring>(new(item, rem));
            o.Cancel(rem);
        }

        // A duration adds its own cancel after that span.
        if (item.Duration is not null)
            o.Cancel(item.Duration.Value);

        // If o is already cancelled, MediaPlayed is not emitted and nothing is drawn.
        if (o.Cancelled())
            return;

        // The trigger is taken and cleared here, so it is reported with this item only; the item
        // is drawn under the MediaPlayed context.
        o = o.Emit<MediaPlayed>(new(item)
        {
            Event = Cause.Set(null),
        });

        await Draw(o, item);

        // Event is the trigger that Next, Prev, Goto, Stop or a switch set while the item was
        // showing, or null.
        o.Emit<MediaEnded>(new(item)
        {
            // Stop clears Running, so no run left means the block was stopped.
            Closed = Running?.Cancelled() ?? true,
            Corrupted = item.Media.Corrupted(),
            Event = Cause.Get(),
        });
    }

    public async Task Show(IContext o, Block.IContent list)
    {
        // Walks the list from its current index, stepping with list.Next(); a list emptied by
        // drops yields null and ends the pass.
        for (var item = list.Find();
             item is not null;
             item = list.Next())
        {
            if (o.Cancelled())
                return;

            // Expired items are removed for good; Drop shifts the index so the next step lands on
            // the right neighbour.
            if (item.Media.Expired(DateTimeOffset.Now))
            {
                o.Emit<MediaExpired>(new(item));
                list.Drop(item);
            }
            else if (!item.Media.Playable(DateTimeOffset.Now))
            {
                // Items that cannot play now are skipped but kept for a later pass.
                o.Emit<MediaRecovering>(new(item));
            }
            else
            {
                lock (this)
                {
                    // Each shown item gets a fresh Looping context under o, replacing the last
                    // one, so triggers can cancel just this item.
                    Looping?.Cancel();
                    Looping = o.Context();
                }

                // A cancel that lands between creating Looping and this check skips drawing the
                // item.
                if (!Looping.Cancelled())
                    await Show(Looping.Context(), item);

                // A corrupt item that cannot be retried is reported and dropped; a retryable one
                // stays for a later pass.
                if (item.Media.Corrupted() && !item.Media.Retryable())
                {
                    o.Emit<MediaCorrupted>(new(item));
                    list.Drop(item);
                }

                // After a backward step, an item that plays to its end uncorrupted turns the
                // direction forward again through Next, so Prev steps back one item per call.
                if (!list.Forward() && !Looping.Cancelled() && !item.Media.Corrupted())
                    Next(o, null);
            }

            // After the last item, the index wraps to the start and the pass ends, so the outer
            // loop can apply a booked switch and re-check playability (and wait when nothing
            // plays).
            if (list.Ended())
            {
                // Stepping forward with 3 items, index 2 moves to (2 + 1 + 3) % 3 = 0.
                list.Move();
                break;
            }
        }
    }

    public async Task Show(IContext o)
    {
        lock (this)
        {
            // The block-only display takes the Looping slot, so a switch that cancels Looping ends
            // it and lets the loop turn.
            Looping?.Cancel();
            Looping = o = o.Emit<BlockPlayed>(new(this));
        }

        await Draw(o);

        o.Emit<BlockEnded>(new(this));
    }

    public async Task Wait(IContext o)
    {
        var value = o.Get(Variable.RALLAVIA_PLAYLISTRETRYDELAY);
        // The retry delay comes from RALLAVIA_PLAYLISTRETRYDELAY through Format.Timeval; with no
        // value, or when Timeval yields null, it is 5 seconds.
        var delay = (value is null ? null : Format.Timeval(value)) ?? TimeSpan.FromSeconds(5);

        o.Emit<BlockRecovering>(new(this, delay));
        await o.Then(() => o.Wait(delay));
    }

    // <summary>
    // Gets a collection of interactions for receiving the external signal.
    // </summary>

    public ICollection<Interaction.IElement> When => whenList;

    // <summary>
    // Gets a collection of interactions for sending the external signal.
    // </summary>

    public ICollection<Interaction.IElement> Then => thenList;

    /// <summary>
    /// Builds the built-in interactions a sensor block needs: each listens for an internal
    /// SensorInput event on this block and acts on this block, with the action and arguments chosen
    /// by block type. Blocks that are not sensor type get an empty list.
    /// </summary>
    public IEnumerable<IProgram.Skd.Interaction> Interactive()
    {
        var list = new List<IProgram.Skd.Interaction>();

        if (Schema.argument?.interactive_type != Block.Key.Sensor)
            return list;

        if (Schema.argument?.block_type == Block.Key.Table)
        {
            list.Add(new()
            {
                index = 9001,
                when = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                on = new()
                {
                    evt = Interaction.Type.SensorInput.Key,
                    type = Interaction.Type.InternalEvent.Key,
                },
                then = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                todo = new()
                {
                    action = Interaction.Type.ShowValue.Key,
                    args = new()
                    {
                        sensor = Schema.argument?.sensor,
                        output = Schema.argument?.output,
                    }
                }
            });

            // A table block also forwards ValueChanged to a TablePage block with the same table
            // name, when one is found.
            var table = PG.Block(b => b.Schema.argument?.block_type == Block.Key.TablePage && b.Schema.table_name == Schema.table_name);
            if (table is not null)
                list.Add(new()
                {
                    index = 9001,
                    when = new()
                    {
                        type = Interaction.Type.Block.Key,
                        block_id = Schema.id,
                    },
                    on = new()
                    {
                        evt = Interaction.Type.ValueChanged.Key,
                        type = Interaction.Type.InternalEvent.Key,
                    },
                    then = new()
                    {
                        type = Interaction.Type.Block.Key,
                        block_id = table.Schema.id,
                    },
                    todo = new()
                    {
                        action = Interaction.Type.ShowValue.Key,
                    },
                });
        }

        if (Schema.argument?.block_type == Block.Key.GroupText)
            list.Add(new()
            {
                index = 9001,
                when = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                on = new()
                {
                    evt = Interaction.Type.SensorInput.Key,
                    type = Interaction.Type.InternalEvent.Key,
                },
                then = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                todo = new()
                {
                    action = Interaction.Type.ShowValue.Key,
                    args = new()
                    {
                        sensor = Schema.argument?.sensor,
                        output = Schema.argument?.output,
                        group_index = Schema.argument?.group_index,
                        variable_key = Schema.argument?.variable_key,
                        variable_type = Schema.argument?.variable_type,
                    }
                }
            });

        // Format blocks use ShowFormat with no arguments, unlike the ShowValue blocks.
        if (Schema.argument?.block_type == Block.Key.Format)
            list.Add(new()
            {
                index = 9001,
                when = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                on = new()
                {
                    evt = Interaction.Type.SensorInput.Key,
                    type = Interaction.Type.InternalEvent.Key,
                },
                then = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                todo = new()
                {
                    action = Interaction.Type.ShowFormat.Key,
                }
            });

        if (Schema.argument?.block_type == Block.Key.Text)
            list.Add(new()
            {
                index = 9001,
                when = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                on = new()
                {
                    evt = Interaction.Type.SensorInput.Key,
                    type = Interaction.Type.InternalEvent.Key,
                },
                then = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                todo = new()
                {
                    action = Interaction.Type.ShowValue.Key,
                    args = new()
                    {
                        sensor = Schema.argument?.sensor,
                        output = Schema.argument?.output,
                    }
                }
            });

        // Speech blocks speak their contents instead of showing a value.
        if (Schema.argument?.block_type == Block.Key.Speech)
            list.Add(new()
            {
                index = 9001,
                when = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                on = new()
                {
                    evt = Interaction.Type.SensorInput.Key,
                    type = Interaction.Type.InternalEvent.Key,
                },
                then = new()
                {
                    type = Interaction.Type.Block.Key,
                    block_id = Schema.id,
                },
                todo = new()
                {
                    action = Interaction.Type.SpeakContents.Key,
                }
            });

        return list;
    }

    public Render.Horizontal? Horizontal => horizontal;
    public Render.Vertical? Vertical => vertical;
    public Render.Stretch? Stretch => stretch;

    public Font Font => font;
    public Render.Size<int> Size => size;

    public Program.IContent Find(IProgram.Skd.Playitem a)
    {
        // Returns null when the play item's media id is not in the program's media; PlayList drops
        // such items.
        var m = PG.Root.Media(a.media_id);
        if (m is null)
            return null;

        return new ContentV4(a, this, m);
    }

    public Program.IMedia BG { get; set; }
    public Block.IContent Content { get; set; }
    public Block.IContent Default { get; set; }
    public Block.IElement Link { get; set; }
    public Block.IButton Btn { get; set; }

    public Block.Type Type => (Block.Type)Schema.block_type_id;

    /// <summary>
    /// Null until Bind(IContext) runs.
    /// </summary>
    IEnumerable<Interaction.IElement> Clicked;
    public bool Clickable => Clicked?.Any() == true;

    public void Click(IContext o)
    {
        // One id is shared by every interaction fired by this click, so their events belong to the
        // same click.
        var id = Nanoid.Alphabet(12);
        // Each click carries the program name, program id and block name as sensor values.
        var env = new Sensor.Value[]
        {
            new("Program", "Name", PG.Schema.name),
            new("Program", "Id", PG.Schema.id),
            new("Block", "Name", Schema.name),
        };

        // One BlockClicked is emitted per click interaction; this needs Bind(IContext) to have set
        // Clicked.
        foreach (var i in Clicked)
        {
            var insig = new InteractionTriggered(id, i);

            o.Emit<BlockClicked>(new(this, new(insig, env)));
        }
    }

    // <summary>
    // Represents a playlist object model.
    // </summary>

    private record PlayList(Playlist Schema) : Block.IContent
    {
        /// <summary>
        /// The play items in order, swapped for a shorter list by Drop; Count recounts it on each
        /// use.
        /// </summary>
        IEnumerable<Program.IContent> List = Enumerable.Empty<Program.IContent>();
        int Count => List.Count();
        /// <summary>
        /// Index is the current item; Step is +1 or -1 and sets where Move goes.
        /// </summary>
        int Index = 0;
        int Step = 1;

        public PlayList(Playlist schema, BlockV4 block) : this(schema)
        {
            // Items whose media cannot be found come back null and are removed, as are items
            // already expired at the program's current time; the rest are ordered by schema index.
            List = schema
                .playitem_list
                .Select(item => block.Find(item))
                .OrderBy(x => (uint?)x?.Schema.index)
                .Where(x => x is not null && !x.Media.Expired(block.PG.Root.DateTime))
                .Cast<Program.IContent>()
                .ToList();
        }

        /// <summary>
        /// An index out of range, including any index on an empty list, gives null.
        /// </summary>
        public Program.IContent Find() => List.ElementAtOrDefault(Index);
        public Program.IContent Next()
        {
            Move();
            return Find();
        }

        public bool Playable(DateTimeOffset dt) => List.Any(x => x.Media.Playable(dt));

        public bool Forward() => Step == 1;
        public bool Empty() => Count == 0;
        /// <summary>
        /// True when the index is on the last item, whatever the step direction; always false on an
        /// empty list.
        /// </summary>
        public bool Ended() => Index == Count - 1;

        /// <summary>
        /// Wraps both ways: with 3 items, 2 + 1 gives 0 and 0 - 1 gives 2; an empty list keeps 0.
        /// </summary>
        public void Move() => Index = Count == 0 ? 0 : (Index + Step + Count) % Count;
        public void Goto(int idx) => Index = Count == 0 ? 0 : Math.Abs(idx + Count) % Count;

        /// <summary>
        /// Changes only the direction, not the index.
        /// </summary>
        public void Goto(Program.Direction dir) => Step = dir == Program.Direction.Next ? 1 : -1;

        public void Drop(Program.IContent a)
        {
            var list = List.ToList();
            // With A B C D at index 2 stepping forward, dropping B or C sets the index to 1, and
            // the next Move reaches D. A -1 (item not found) leaves the index alone.
            var i = list.IndexOf(a);
            list.Remove(a);
            List = list;

            // The items after the dropped one move back by one. The index follows them, so the next
            // forward step does not skip the item that took the dropped one's place.
            if (i >= 0 && (i < Index || (i == Index && Step == 1)))
                Index = Count == 0 ? 0 : (Index - 1 + Count) % Count;
        }
    }
}
