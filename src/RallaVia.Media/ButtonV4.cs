/*
 * Models a two-state button inside a block. It builds a normal style and an optional pressed style
 * from a schema, tracks whether it is checked, and raises Checked or Unchecked with the style to
 * show whenever that state changes. The block-aware constructor reads the initial state, group
 * name and styles from the block schema, and the pressed style inherits any unset visual property
 * from the normal one. When a group name is set, checking this button unchecks every other block
 * in the same group that has a button, so grouped buttons behave like radio buttons.
 */
using System;
using System.Linq;

namespace RallaVia.Media
{
    /// <summary>
    /// Represents Button element.
    /// <para>It is active only inside block.</para>
    /// <para>Consists from one or two states with same behavior in media and separate pain image sets.</para>
    /// </summary>
    internal record ButtonV4(IProgram.Skd.Style Schema)
        : Block.IButton
    {
        #region Settings

        /// <summary>
        /// The constructor sets this directly from the block's default style, so the initial state
        /// raises no event. After construction, change it only through Check or Uncheck.
        /// </summary>
        internal bool isChecked;

        /// <summary>
        /// Stays null when the schema has no pressed style, which makes Pressed fall back to
        /// Default.
        /// </summary>
        internal Render.Text pressed;

        #endregion

        #region Events

        public event EventHandler<Render.Text> Unchecked;
        public event EventHandler<Render.Text> Checked;

        #endregion

        private Render.Text defaultStyle = Render.Text.Empty;
        /// <summary>
        /// Present style in normal state.
        /// </summary>
        public Render.Text Default
        {
            get => defaultStyle;
            set => defaultStyle = value;
        }

        /// <summary>
        /// Present style in pressed state.
        /// <para>If its not specified use <see cref="Default"/>.</para>
        /// </summary>
        public Render.Text Pressed
            => pressed ?? Default;

        /// <summary>
        /// Current displayed style.
        /// </summary>
        public Render.Text Current
        {
            get
            {
                // A checked button without its own pressed style still shows Default, through the
                // fallback in Pressed.
                if (isChecked == false) return Default;
                return Pressed;
            }
        }

        private string group;
        /// <summary>
        /// Identifies the group that this button belongs to.
        /// </summary>
        public string Group
        {
            get => group;
            set => group = value;
        }


        public void Uncheck()
        {
            // Returns early when already unchecked, so Unchecked fires only on an actual state
            // change.
            if (isChecked == false)
                return;

            isChecked = false;
            Unchecked?.Invoke(this, Default);
        }

        public void Check()
        {
            if (isChecked == true)
                return;

            isChecked = true;
            Checked?.Invoke(this, Pressed);
        }




        public ButtonV4(IProgram.Skd.Style style, Block.IElement block)
            : this(style)
        {
            isChecked = block.Schema.default_style == Block.Key.Pressed;

            Default = Style(style.normal, block);

            Group = block.Schema.group_name;

            if (style.pressed != null)
            {
                // Built on top of Default, so any property the pressed item leaves null keeps its
                // normal value. Its content then prefers the pressed text from extra content over
                // the normal content.
                pressed = Style(style.pressed, block, Default);
                pressed.Content = block.Schema.extra_content?.default_lang?.pressed 
                ?? Default.Content;
            }

            if (string.IsNullOrEmpty(Group) == false)
            {
                // Where is deferred, so the other group members are looked up again each time
                // Checked fires. The current block is excluded by id, not by reference.
                var toggle = block.PG.Block()
                    .Where(b => b.Schema.group_name == Group)
                    .Where(b => b.Schema.id != block.Schema.id);

                if (toggle != null)
                    Checked += (_, e) =>
                    {
                        foreach (var i in toggle)
                            i.Btn?.Uncheck();
                    };
            }
        }


        static Render.Text Style(IProgram.Skd.Style.Item style, Block.IElement block)
        {
            var root = block.PG.Root;
            return new()
            {
                Font = style.font_prop ?? block.Schema.font_prop,
                Border = style.border_prop,
                ForeColor = style.fore_color,
                BackColor = style.back_color,
                Margin = new(style.margin),
                Padding = new(style.padding),
                Stretch = style.stretch,
                Vertical = style.vertical_align,
                Horizontal = style.horizontal_align,
                BG = root.Media(style.media_id),
                Content = block.Schema.extra_content?.default_lang?.normal
                ?? block.Schema.content,
            };
        }

        /// <summary>
        /// Builds a style from the item and fills each visual property that is still null from
        /// basic. Content is not copied here and is left to the caller.
        /// </summary>
        static Render.Text Style(IProgram.Skd.Style.Item style, Block.IElement block, Render.Text basic)
        {
            var result = Style(style, block);
            result.BG ??= basic.BG;
            result.Font ??= basic.Font;
            result.ForeColor ??= basic.ForeColor;
            result.BackColor ??= basic.BackColor;
            result.Border ??= basic.Border;
            result.Margin ??= basic.Margin;
            result.Padding ??= basic.Padding;
            result.Stretch ??= basic.Stretch;
            result.Vertical ??= basic.Vertical;
            result.Horizontal ??= basic.Horizontal;

            return result;
        }
    }
}
