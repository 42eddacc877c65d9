/*
 * Declares the program contract: query or apply a backend job to get an IProgram.Skd schema, build
 * a CMS from it, schedule and close playback, and expose what is playing. CMS and its nested
 * Schedule and Program records each wrap one schema object. Their abstract members answer time
 * questions for a given instant: which schedules are active or pending, which one plays, and how
 * long until the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace RallaVia;

public interface IProgram4
{
    Task<IProgram.Skd> Query(IContext o, IBackend.Job job);
    Task<IProgram.Skd> Apply(IContext o, IBackend.Job job);

    /// <summary>
    /// Build returns the CMS type that Schedule(o, root) takes, linking a fetched schema to
    /// scheduling.
    /// </summary>
    CMS Build(IProgram.Skd root);
    CMS Playing { get; }

    void Schedule(IContext o, CMS root);
    void Schedule(IContext o);

    void Close(IContext o);
    void Close(IContext o, bool alsoClean);

    public abstract record CMS
    {
        protected CMS(IProgram.Skd Schema)
            => _schema = Schema;

        /// <summary>
        /// A declared copy constructor replaces the one a record would generate, so with
        /// expressions and copies go through it; it copies the schema reference, not a clone.
        /// </summary>
        protected CMS(CMS original)
            => _schema = original._schema;

        public abstract (IEnumerable<Schedule> active, IEnumerable<Schedule> pending) List(DateTimeOffset dt);
        public abstract (Schedule playing, TimeSpan? nextActive) Find(DateTimeOffset dt);
        /// <summary>
        /// Nullable, so an implementation has three answers: yes, no, or not stated.
        /// </summary>
        public abstract bool? Exclusive { get; }

        public void Deconstruct(out IProgram.Skd Schema)
        {
            Schema = this.Schema;
        }

        public abstract record Schedule
        {
            protected Schedule(IProgram.Skd.Schedule Schema)
                => _schema = Schema;

            protected Schedule(Schedule original)
                => _schema = original._schema;

            public abstract bool Expired(DateTimeOffset dt);
            public abstract bool Enabled(DateTimeOffset dt);
            public abstract bool Actived(DateTimeOffset dt);

            public abstract TimeSpan? Arrival(DateTimeOffset dt);
            public abstract TimeSpan? Remain(DateTimeOffset dt);

            public abstract DateTimeOffset? StartAt { get; }
            public abstract DateTimeOffset? EndAt { get; }

            /// <summary>
            /// Links a schedule to the Program record it plays, so the schedule returned by Find
            /// leads to its program.
            /// </summary>
            public abstract Program Played { get; }

            public void Deconstruct(out IProgram.Skd.Schedule Schema)
            {
                Schema = this.Schema;
            }

            #region  Fields

            private readonly IProgram.Skd.Schedule _schema;

            #endregion

            /// <summary>
            /// An init accessor may assign the readonly field because it runs only during
            /// initialization, so Schema can be replaced in a with expression but not afterwards.
            /// </summary>
            public IProgram.Skd.Schedule Schema { get => _schema; init => _schema = value; }
        }

        public abstract record Program
        {
            protected Program(IProgram.Skd.Program Schema)
                => _schema = Schema;

            protected Program(Program original)
                => _schema = original._schema;

            public void Deconstruct(out IProgram.Skd.Program Schema)
            {
                Schema = this.Schema;
            }

            #region  Fields

            private readonly IProgram.Skd.Program _schema;

            #endregion

            public IProgram.Skd.Program Schema { get => _schema; init => _schema = value; }
        }

        /// <summary>
        /// Positional record with value equality, but Value is compared as a sequence reference,
        /// not item by item, so two triggers with equal sensor values in separate collections are
        /// not equal.
        /// </summary>
        public record Trigger(IProgram.Skd.Interaction Action, string Id, IEnumerable<Sensor.Value> Value);

        #region  Fields

        /// <summary>
        /// Each CMS holds one schema reference, set by a constructor or by the init accessor below.
        /// </summary>
        private readonly IProgram.Skd _schema;

        #endregion

        public IProgram.Skd Schema { get => _schema; init => _schema = value; }
    };
}
