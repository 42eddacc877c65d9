/*
 * Wraps a playlist item together with the media and block it belongs to, resolving its playback
 * settings once when the record is created.
 */
using System;

namespace RallaVia.Media
{
    /// <summary>
    /// Represents element from playlist to play.
    /// </summary>
    internal record ContentV4(
        IProgram.Skd.Playitem Schema,
        Block.IElement Block,
        Program.IMedia Media) 
        : Program.IContent
    {
        /// <summary>
        /// The item's own volume wins, then the block's volume, and 100 when neither is set.
        /// </summary>
        private readonly Program.Volume volume = new(false,
            Schema.volume ?? Block.Schema.volume ?? 100);

        public Program.Volume Volume
        {
            get => volume;
        }

        /// <summary>
        /// Missing stretch and effect values default to enum values 1 and 0.
        /// </summary>
        private readonly Render.Stretch stretch = (Render.Stretch)(Schema.stretch ?? 1);

        public Render.Stretch Stretch
        {
            get => stretch;
        }

        private readonly Program.Effect effect = (Program.Effect)(Schema.effect ?? 0);

        public Program.Effect Effect
        {
            get => effect;
        }

        private readonly Program.Media type = Media.Type;

        public Program.Media Type
        {
            get => type;
        }

        private readonly TimeSpan? position = Schema.position is null ? null : Format.Timeval(Schema.position);
        public TimeSpan? Position
        {
            get => position;
        }

        /// <summary>
        /// Non-positive durations give null. Otherwise the seconds are multiplied by the page
        /// count, floored at 1, so 10 s over 3 pages gives 30 s, and a missing or zero page count
        /// keeps 10 s.
        /// </summary>
        private readonly TimeSpan? duration = Schema.duration <= 0 ? null : TimeSpan.FromSeconds(Schema.duration * Math.Max(Media.Schema.page_count ?? 1, 1));
        public TimeSpan? Duration
        {
            get => duration;
        }

        private string playId;
        public string PlayId
        {
            get => playId;
            set => playId = value;
        }
    }
}
