/*
 * Wraps one schema program as a playable element. The constructor copies fixed values from the
 * schema. Bind(o, root) then resolves child programs, the background media or home child, builds
 * the drawable block dictionary and wires the interactions. Play and Show start every bound block
 * and draw the renderer element inside o.Then, and Play also arms idle and input detectors from
 * When. Block lookups check this program's dictionary first and then recurse into its children.
 * The dictionary starts empty, so Bind(o, root) has to run before playback or lookups find
 * anything.
 */
using RallaVia.Interaction;
using RallaVia.Render;
using static RallaVia.Sensor;
using RallaVia.Block;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;


#nullable enable

namespace RallaVia.Media
{
    internal record ProgramV4 : Program.IElement
    {
        readonly IProgram.Skd.Program                   schema;
        readonly Program.ISource                        root;
        /// <summary>
        /// Keyed by block schema id. Bind(o, root) replaces it as a whole and it stays empty until
        /// then.
        /// </summary>
        IDictionary<ulong, BlockV4>                     Dict;
        IEnumerable<IEvaluation>                        evaluations;
        IEnumerable<IPoint>                             acceptable;
        /// <summary>
        /// This class never adds to When or Then itself; Play only reads When to find the first
        /// IdleTimeout and UserInteracted entries.
        /// </summary>
        readonly ICollection<Interaction.IElement>      when;
        readonly ICollection<Interaction.IElement>      then;
        IEnumerable<Program.IElement>?                  children;
        Program.IElement?                               home;
        Program.IMedia?                                 background;
        readonly Program.Type                           type;
        readonly Render.Size<int>                       size;
        readonly TimeSpan                               duration;
        string?                                         playId;
        readonly bool                                   isVirtual;

        public ProgramV4(IProgram.Skd.Program Schema, Program.ISource Root)
        {
            schema      =  Schema;
            root        =  Root;
            Dict        =  new Dictionary<ulong, BlockV4>();
            evaluations =  Enumerable.Empty<IEvaluation>();
            acceptable  =  Enumerable.Empty<IPoint>();
            when        =  new List<Interaction.IElement>();
            then        =  new List<Interaction.IElement>();
            // The numeric id is cast straight to Program.Type, and Bind's Container and Group
            // branches depend on the result.
            type        =  (Program.Type)Schema.prog_type_id;
            size        =  new Render.Size<int>() { h = Schema.height, w = Schema.width };
            // The schema duration is in seconds.
            duration    =  TimeSpan.FromSeconds(Schema.duration);
            // Virtual only when id, height and width are all 1; a 1x1 program with id 2 is not
            // virtual.
            isVirtual   =  Schema.id == 1 && Schema.height == 1 && Schema.width == 1;
        }

        public IProgram.Skd.Program          Schema  { get => schema; init => schema = value; }
        public Program.ISource               Root    { get => root; init => root = value; }

        public IEnumerable<IEvaluation>                 Evaluations { get => evaluations; set => evaluations = value; }
        public IEnumerable<IPoint>                      Acceptable  { get => acceptable; set => acceptable = value; }
        public ICollection<Interaction.IElement>        When        { get => when; }
        public ICollection<Interaction.IElement>        Then        { get => then; }

        /// <summary>
        /// Flattens the interaction schemas of every bound block, and Bind feeds these to
        /// InteractionV4 after the program's own list.
        /// </summary>
        public IEnumerable<IProgram.Skd.Interaction> Interactive()
        {
            return Dict.Values.SelectMany(b => b.Interactive());
        }
        /// <summary>
        /// Every block is stopped before the renderer control itself is stopped.
        /// </summary>
        public void Stop(IContext o, SensorTriggered e)
        {
            var       pc = o.Get<Render.IControl>();

            foreach (var b in Dict.Values)
            {
                b.Stop(o, e);
            }

            pc.Stop(o);
        }
        public Task Play(IContext o, SensorTriggered e)
        {
            // Only the first IdleTimeout interaction counts, and its idle_timeout is read as
            // seconds, so 30 arms a 30-second detector. A missing interaction, args or value
            // leaves idle detection off.
            var idle = When.FirstOrDefault(interact => interact.Schema.on.evt == Interaction.Type.IdleTimeout);
            var idle_timout_seconds = idle?.Schema.on.args?.idle_timeout;

            if (idle_timout_seconds is not null)
            {
                var timeout = TimeSpan.FromSeconds(idle!.Schema.on.args!.idle_timeout!.Value);

                // IdleDetect returns a starter that takes the context and a callback. The callback
                // emits ProgramIdled with a fresh trigger for this program.
                o.Get<Device.IDesktop>().IdleDetect("prog-idle", timeout)(o, () =>
                    {
                        o.Emit(new ProgramIdled(this, Trigger(idle)));
                    }
                );
            }

            var interacted = When.FirstOrDefault(interact => interact.Schema.on.evt == Interaction.Type.UserInteracted);
            if (interacted is not null)
            {
                // Input is watched over a fixed one-second window, and only the first
                // UserInteracted interaction is reported.
                o.Get<Device.IDesktop>().InputDetect("prog-interact", TimeSpan.FromSeconds(1))(o, () =>
                    {
                        o.Emit(new ProgramInteracted(this, Trigger(interacted)));
                    }
                );
            }

            // Blocks are played before the renderer element draws, and the returned task completes
            // only after o.Wait.
            return o.Then(async () =>
            {
                var pe = o.Get<Render.IControl>().Find(this);

                foreach (var b in Dict.Values)
                {
                    b.Play(o, e);
                }
                await pe.Draw(o);
                await o.Wait();
            });
        }
        /// <summary>
        /// Hiding is exactly stopping; there is no separate hidden state.
        /// </summary>
        public void Hide(IContext o, SensorTriggered e)
        {
            Stop(o, e);
        }
        public Task Show(IContext o, SensorTriggered e)
        {
            return o.Then(async () =>
            {
                // Play looks up an existing renderer element with Find, whereas Show asks the
                // control to show this program and draws what that returns. Show arms no
                // detectors.
                var pe = o.Get<Render.IControl>().Show(this);

                foreach (var b in Dict.Values)
                {
                    b.Play(o, e);
                }
                await pe.Draw(o);
                await o.Wait();
            });
        }

        public void Bind(IContext o, SourceV4 root)
        {
            // Children follow item index order, and ids the root cannot resolve are dropped. A
            // null progitem_list leaves Children null.
            Children =  Schema.progitem_list?.OrderBy(find => find.index).Select(item => root.Element(item.prog_id)).Where(find => find       is not null).Cast<Program.IElement>().ToList();
            if (Type == Program.Type.Container)
            {
                BG =  root.Media(Schema.back_media_id);
            }
            if (Type == Program.Type.Group)
            {
                // Runs after Children is set; Home is the child for the item with index 0 and
                // stays null if either is missing.
                Home =  Child(Schema.progitem_list?.FirstOrDefault(item => item.index == 0)?.prog_id);
            }

            // Only blocks with one of these type ids are kept.
            var drawable = new int[]
            {
                ((int) RallaVia.Block.Type.Container  ),
                ((int) RallaVia.Block.Type.Image      ),
                ((int) RallaVia.Block.Type.Title      ),
                ((int) RallaVia.Block.Type.Video      ),
                ((int) RallaVia.Block.Type.Clock      ),
                ((int) RallaVia.Block.Type.Annotation ),
            };

            // A block whose argument or block_type is null counts as "@default" and passes this
            // filter.
            var showable = new string[]
            {
                "@default"                                  ,
                RallaVia.Block.Key.Format.Value           ,
                RallaVia.Block.Key.Text.Value             ,
                RallaVia.Block.Key.Table.Value            ,
                RallaVia.Block.Key.TablePage.Value        ,
                RallaVia.Block.Key.GroupText.Value        ,
                RallaVia.Block.Key.Speech.Value           ,
            };

            // OrderBy moves Title blocks after all other kept blocks, and ToDictionary throws if
            // two kept blocks share a schema id.
            Dict =  Schema.block_list.Where(b => drawable.Contains(b.block_type_id) && showable.Contains(b.argument?.block_type ?? "@default")).Select(b => new BlockV4(b, this)).OrderBy(b => b.Type == RallaVia.Block.Type.Title ? 1 : 0).ToDictionary(b => b.Schema.id);

            // Blocks are bound only once Dict is fully built.
            foreach (var b in Dict.Values)
            {
                b.Bind(o, root);
            }

            // Program-level interactions bind first in index order, then the block-level ones from
            // Interactive(). Each InteractionV4 binds against this program.
            foreach (var interact in Schema.interact_list.OrderBy(i => i.index))
            {
                var interaction = new InteractionV4(interact);
                interaction.Bind(o, this);
            }

            foreach (var interact in Interactive())
            {
                var interaction = new InteractionV4(interact);
                interaction.Bind(o, this);
            }
        }
        /// <summary>
        /// Rebinds the existing blocks with only the context, without rebuilding Dict, Children,
        /// Home or BG.
        /// </summary>
        public void Bind(IContext o)
        {
            foreach (var b in Dict.Values)
            {
                b.Bind(o);
            }
        }

        public IEnumerable<Program.IElement>?   Children { get => children; set => children = value; }
        public void                             Child(Action<Program.IElement> cb)
        {
            if (Children is not null)
            {
                foreach (var child in Children)
                {
                    cb(child);
                }
            }
        }

        public Program.IElement?            Child(string? id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                // Compares the child's id as a string, so "12" matches id 12 but "012" does not.
                return Children?.FirstOrDefault(find => find.Schema.id.ToString() == id);
            }
            return null;
        }
        /// <summary>
        /// Unlike the string overload, there is no early null check here. Bind passes in the
        /// index-0 item's prog_id.
        /// </summary>
        public Program.IElement?            Child(ulong?  id)
        {
            return Children?.FirstOrDefault(find => find.Schema.id == id);
        }

        public Program.IElement?            Home { get => home; set => home = value; }
        public Program.IMedia?              BG { get => background; set => background = value; }
        public Program.Type                 Type => type;
        public Render.Size<int>             Size => size;
        public TimeSpan                     Duration => duration;
        public string?                      PlayId { get => playId; set => playId = value; }
        public bool                         Virtual => isVirtual;

        /// <summary>
        /// Searches depth-first: this program's own blocks first, then each child's Block(id) in
        /// Children order, returning the first hit.
        /// </summary>
        public Block.IElement?              Block(ulong?  id)
        {
            if (id is null)
            {
                return null;
            }

            if (Dict.TryGetValue(id.Value, out var find))
            {
                return find;
            }

            if (Children is not null)
            {
                foreach (var child in Children)
                {
                    var found = child.Block(id);
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// The predicate, projection and list overloads see only this program's own blocks, never
        /// its children's.
        /// </summary>
        public Block.IElement?              Block(Func<Block.IElement, bool> comp)
        {
            return Dict.Values.FirstOrDefault(comp);
        }
        public IEnumerable<R>               Block<R>(Func<Block.IElement, R> each)
        {
            return Dict.Values.Select(each);
        }
        public IEnumerable<Block.IElement>  Block()
        {
            return Dict.Values;
        }

        /// <summary>
        /// A program is itself: the renderer finds its scene by it while PlayId and the bindings
        /// change.
        /// </summary>
        public virtual bool Equals(ProgramV4? other) => ReferenceEquals(this, other);
        /// <summary>
        /// Hashes by identity so that it matches the reference-based Equals.
        /// </summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Yields only the two constructor values, not the state that binding adds.
        /// </summary>
        public void Deconstruct(out IProgram.Skd.Program Schema, out Program.ISource Root)
        {
            Schema = this.Schema;
            Root = this.Root;
        }

        /// <summary>
        /// Each call builds a new InteractionTriggered id from Nanoid.Alphabet(12) and attaches the
        /// program's name and id as sensor values.
        /// </summary>
        private SensorTriggered Trigger(Interaction.IElement i)
        {
            return new SensorTriggered(
                new InteractionTriggered(Nanoid.Alphabet(12), i),
                new Sensor.Value[]
                {
                    new("Program", "Name", Schema.name),
                    new("Program", "Id", Schema.id),
                }
            );
        }
    }
}
