namespace RallaVia;

/// <summary>
/// The schedule as the CMS sends it (the JSON of a "program" job) and as it is stored under
/// "CurrentProgram": media, programs with their blocks, playlists and interactions, schedule items,
/// styles and events. Used as a type (IProgram.Skd) and, through `using static
/// RallaVia.IProgram.Skd;`, for its nested records.
/// </summary>
public interface IProgram
{
    /// <summary>
    /// Data the player keeps for itself: a table row a sensor value or a block shows.
    /// </summary>
    public interface Local
    {
        public interface Message
        {
            public record Row(IDictionary<string, object> Dict);
        }
    }

    public class Skd
    {
        /// <summary>
        /// Lists start empty, so a schedule whose JSON omits one still enumerates without null
        /// checks.
        /// </summary>
        public List<Media> media_list { get; set; } = new();
        public List<Program> prog_list { get; set; } = new();
        public List<Schedule> skditem_list { get; set; } = new();
        public List<Style> style_list { get; set; } = new();
        public List<Event> event_list { get; set; } = new();

        /// <summary>
        /// One schedule item: the program it plays and when (dates as "yyyy-MM-dd", times as
        /// "hh:mm:ss").
        /// </summary>
        public class Schedule
        {
            /// <summary>
            /// Matches the id of a Program in prog_list.
            /// </summary>
            public ulong prog_id { get; set; }
            public int skditem_type_id { get; set; }
            /// <summary>
            /// DayOfWeek numbers run from Sunday 0 to Saturday 6.
            /// </summary>
            public DayOfWeek dow { get; set; }
            /// <summary>
            /// Dates and times stay text here, and each may be null.
            /// </summary>
            public string? start_date { get; set; }
            public string? start_time { get; set; }
            public string? end_date { get; set; }
            public string? end_time { get; set; }
            public ulong? source_skd_id { get; set; }
        }

        /// <summary>
        /// What every program has as a child of another: its place and its play time in seconds.
        /// </summary>
        public class Prog
        {
            public int index { get; set; }
            /// <summary>
            /// Fractional seconds are allowed here, unlike the int duration of a Playitem.
            /// </summary>
            public double duration { get; set; }
        }

        public class Program : Prog
        {
            public ulong id { get; set; }
            public string name { get; set; } = string.Empty;
            public int prog_type_id { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public string? back_color { get; set; }
            public ulong? back_media_id { get; set; }
            public List<Block> block_list { get; set; } = new();
            public List<Interaction> interact_list { get; set; } = new();
            /// <summary>
            /// Unlike the other lists, this one stays null when absent, so callers must check it.
            /// </summary>
            public List<Item>? progitem_list { get; set; }

            public class Item
            {
                public int index { get; set; }
                public ulong prog_id { get; set; }
            }
        }

        /// <summary>
        /// Every field is nullable, so an unset value stays null rather than reading as false or
        /// zero.
        /// </summary>
        public class Font
        {
            public string? font_name { get; set; }
            public float? font_size { get; set; }
            public bool? font_bold { get; set; }
            public bool? font_italic { get; set; }
            public bool? font_underline { get; set; }
        }

        /// <summary>
        /// A block carries font fields in two places: directly through Font, and in font_prop.
        /// </summary>
        public class Block : Font
        {
            public ulong id { get; set; }
            public string name { get; set; } = string.Empty;
            /// <summary>
            /// Nullable here, while a program's index is always an int.
            /// </summary>
            public int? index { get; set; }
            public int block_type_id { get; set; }
            public ulong? media_id { get; set; }
            public ulong? style_id { get; set; }
            public List<Playlist> playlist_list { get; set; } = new();
            public string? group_name { get; set; }
            public string? default_style { get; set; }
            public string? content { get; set; }
            public string? content_source { get; set; }
            public Extra? extra_content { get; set; }
            public Font? font_prop { get; set; }
            public string? fore_color { get; set; }
            public string? back_color { get; set; }
            public int? horizontal_align { get; set; }
            public int? vertical_align { get; set; }
            public int? stretch { get; set; }
            public int? effect { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            /// <summary>
            /// Position may be fractional, while width and height are whole numbers.
            /// </summary>
            public double left { get; set; }
            public double top { get; set; }
            public int zindex { get; set; }
            public int? volume { get; set; }
            public int? mirror_block_index { get; set; }
            public string? table_name { get; set; }
            public Argument? argument { get; set; }

            public class Extra
            {
                public Lang? default_lang { get; set; }

                public class Lang
                {
                    public string? normal { get; set; }
                    public string? pressed { get; set; }
                }
            }

            public class Argument
            {
                public string? block_type { get; set; }
                public string? interactive_type { get; set; }
                public string? sensor { get; set; }
                public string? output { get; set; }
                public int? group_index { get; set; }
                public string? variable_key { get; set; }
                public string? variable_type { get; set; }
                public int? row { get; set; }
                public int? page_interval { get; set; }
                public int? split_count { get; set; }
                /// <summary>
                /// These lists are null when absent, unlike the top-level lists of the schedule.
                /// </summary>
                public List<Variable>? variable_list { get; set; }
                public List<Variable>? format_variable_list { get; set; }
                public string? content_format { get; set; }
                public List<SpeechText>? content_list { get; set; }
                public bool? is_interrupt_speech { get; set; }
            }

            /// <summary>
            /// A sensor value a block shows: the sensor arguments plus its place and width.
            /// </summary>
            public class Variable : Interaction.Arguments
            {
                public int index { get; set; }
                public int? width { get; set; }
            }

            /// <summary>
            /// How a caption is shown.
            /// </summary>
            public class FormatText : Font
            {
                public int? display_duration { get; set; }
                public bool? is_display_text { get; set; }
                public string? fore_color { get; set; }
                public int? horizontal_align { get; set; }
                public int? vertical_align { get; set; }
            }

            /// <summary>
            /// One caption and speech of a speech block.
            /// </summary>
            public class SpeechText : FormatText
            {
                public int index { get; set; }
                public bool? is_tts_play { get; set; }
                public string? content_format { get; set; }
                public string? speech_format { get; set; }
                public List<Variable>? format_variable_list { get; set; }
                public List<Variable>? speech_format_variable_list { get; set; }
                public int? number_speech { get; set; }
                public int? break_time { get; set; }
                public int? speech_speed { get; set; }
                public int? speech_volume { get; set; }
                public int? play_count { get; set; }
                public string? language { get; set; }
            }
        }

        public class Playlist
        {
            public ulong id { get; set; }
            public string name { get; set; } = string.Empty;
            public bool? is_default { get; set; }
            public List<Playitem> playitem_list { get; set; } = new();
        }

        public class Playitem
        {
            public ulong media_id { get; set; }
            public int index { get; set; }
            /// <summary>
            /// Seconds; -1 plays until the media expires, 0 plays it once.
            /// </summary>
            public int duration { get; set; }
            /// <summary>
            /// These settings stay null when absent, so "not set" can be told apart from 0.
            /// </summary>
            public int? volume { get; set; }
            public int? stretch { get; set; }
            public int? effect { get; set; }
            public string? position { get; set; }
            public double? speed { get; set; }
            public string? player { get; set; }
        }

        /// <summary>
        /// A media file: url is what is downloaded, file_size and md5 what it is checked against.
        /// </summary>
        public class Media : Font
        {
            public ulong id { get; set; }
            public string name { get; set; } = string.Empty;
            public string? url { get; set; }
            public string? content { get; set; }
            public string? thumbnail_video_frame_1_url { get; set; }
            public string? expiration_time { get; set; }
            public int? page_count { get; set; }
            public int media_type_id { get; set; }
            public long? duration { get; set; }
            public ulong? file_size { get; set; }
            public string? md5 { get; set; }
            public Font? font_prop { get; set; }
            public string? fore_color { get; set; }
            public string? back_color { get; set; }
            /// <summary>
            /// Kept as a loose dictionary, so any JSON object fits without a fixed shape.
            /// </summary>
            public IDictionary<string, object>? argument { get; set; }
        }

        public class Interaction
        {
            public int index { get; set; }
            /// <summary>
            /// All four parts start as new objects, so an interaction missing one has an empty
            /// part, never null.
            /// </summary>
            public Target when { get; set; } = new();
            public On on { get; set; } = new();
            public Target then { get; set; } = new();
            public Todo todo { get; set; } = new();

            public class Target
            {
                public string? type { get; set; }
                public ulong? block_id { get; set; }
                public ulong? prog_id { get; set; }
            }

            public class On
            {
                public string evt { get; set; } = string.Empty;
                public string? type { get; set; }
                public Args? args { get; set; }

                public class Args
                {
                    public int? idle_timeout { get; set; }
                }
            }

            public class Todo
            {
                public string action { get; set; } = string.Empty;
                public ulong? prog_id { get; set; }
                public ulong? playlist_id { get; set; }
                public Arguments args { get; set; } = new();
            }

            public class Arguments
            {
                public bool? replay { get; set; }
                public bool? top_priority { get; set; }
                public bool? bold { get; set; }
                public bool? italic { get; set; }
                public string? on_finished { get; set; }
                public string? method { get; set; }
                public string? url { get; set; }
                public Windows? windows { get; set; }
                public int? idle_seconds_play_program { get; set; }
                /// <summary>
                /// This is text, while Program.back_media_id is a number, so comparing the two
                /// needs a conversion.
                /// </summary>
                public string? back_media_id { get; set; }
                public string? sensor { get; set; }
                public string? output { get; set; }
                public string? content { get; set; }
                public ulong? program_id_by_dialog { get; set; }
                public int? dialog_display_seconds { get; set; }
                public string? dialog_content { get; set; }
                public int? prevent_duration { get; set; }
                public int? retain_timeout { get; set; }
                public string? font_name { get; set; }
                public string? fore_color { get; set; }
                public string? back_color { get; set; }
                public double? font_size { get; set; }
                /// <summary>
                /// Nullable enums, so a missing alignment stays null rather than taking the enum's
                /// first value.
                /// </summary>
                public Render.Horizontal? horizontal_align { get; set; }
                public Render.Vertical? vertical_align { get; set; }
                public string? transition_effect { get; set; }
                public int? flicker_count { get; set; }
                public int? group_index { get; set; }
                public string? variable_key { get; set; }
                public string? variable_type { get; set; }

                public class Windows
                {
                    public string? path { get; set; }
                    public string? args { get; set; }
                }
            }
        }

        public class Event
        {
            public string name { get; set; } = string.Empty;
            public string type { get; set; } = string.Empty;
            public List<Condition> condition_list { get; set; } = new();

            /// <summary>
            /// output_type_id: 1 string, 2 number, 3 array.
            /// </summary>
            public class Condition
            {
                public string sensor { get; set; } = string.Empty;
                public string output { get; set; } = string.Empty;
                public int output_type_id { get; set; }
                public string op { get; set; } = string.Empty;
                /// <summary>
                /// value is held as text, whatever output_type_id says.
                /// </summary>
                public string value { get; set; } = string.Empty;
            }
        }

        public class Style
        {
            public ulong id { get; set; }
            /// <summary>
            /// normal is always present; pressed is null for a style without a pressed look.
            /// </summary>
            public Item normal { get; set; } = new();
            public Item? pressed { get; set; }

            public class Item
            {
                public Render.Rect<int>? margin { get; set; }
                public Render.Rect<int>? padding { get; set; }
                public Font? font_prop { get; set; }
                public string? fore_color { get; set; }
                public string? back_color { get; set; }
                public Render.Stretch? stretch { get; set; }
                public Render.Vertical? vertical_align { get; set; }
                public Render.Horizontal? horizontal_align { get; set; }
                public Border? border_prop { get; set; }
                public ulong? media_id { get; set; }
            }

            public class Border
            {
                public string? color { get; set; }
                public double? width { get; set; }
                public double? radius { get; set; }
            }
        }
    }
}
