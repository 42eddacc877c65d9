/*
 * Renders a block's tabular data as one or more side-by-side WPF DataGrids that page through rows
 * on a timer. DrawContext.Paint builds the grids and columns from the block schema, then passes
 * incoming values to a DataContext. The DataContext turns those values (JSON text, JSON elements,
 * inline image data) into rows and slices them into pages. Each page holds split_count views of
 * `row` rows, and each view goes to one grid. A page enumerator, advanced with wraparound by Move,
 * tracks the shown page. After every render or clear, registered callbacks receive that page,
 * which Bind uses to report the 1-based page number through another block's interaction.
 */
using System;

namespace RallaVia.Drawing;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Block;
using static IProgram.Local.Message;
using Interaction;
using Orientation = System.Windows.Controls.Orientation;

internal record Table
{
    public record DrawContext(View View) : Render.IContent
    {
        /// <summary>
        /// Builds one template column per schema variable. Icon variables get an Image bound to
        /// Source and others a TextBlock bound to Text. The binding path "[key]" indexes into each
        /// row dictionary, which Into supplies as ItemsSource items. Alignment names from the view
        /// are parsed case-insensitively, so an unknown name throws, and width falls back to 64.
        /// </summary>
        private DataGridTemplateColumn Column(IProgram.Skd.Block.Variable va)
        {
            var icon = va.variable_type == Block.Column.Icon;
            var factory = new FrameworkElementFactory(icon
                ? typeof(System.Windows.Controls.Image)
                : typeof(System.Windows.Controls.TextBlock));
            factory.SetBinding(
                icon ? System.Windows.Controls.Image.SourceProperty : System.Windows.Controls.TextBlock.TextProperty,
                new System.Windows.Data.Binding
                {
                    Path = new PropertyPath("[" + va.variable_key + "]")
                });
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                Enum.Parse<System.Windows.HorizontalAlignment>($"{View.Horizontal}", true));
            factory.SetValue(FrameworkElement.VerticalAlignmentProperty,
                Enum.Parse<System.Windows.VerticalAlignment>($"{View.Vertical}", true));
            return new DataGridTemplateColumn
            {
                CellTemplate = new DataTemplate { VisualTree = factory },
                Width = va.width ?? 64
            };
        }

        public Task Paint(IContext o)
        {
            var table = new DataContext(View.Block);
            table.Bind(o, View.Current);

            var bgcolor = WPF.Background(View.Block, o) ?? Brushes.Transparent;
            var fgcolor = Common.Foreground(View.Block.Schema);
            // Splits the block height evenly over the configured row count, e.g. height 300 with
            // row 5 gives 60 per row; with no row count one row fills the block.
            var rowheight = View.Block.Schema.height / (View.Block.Schema.argument.row ?? 1);
            var fontsize = Common.FontSize(View.Block.Schema);
            var interval = View.Block.Schema.argument.page_interval ?? 3;
            // This is a deferred query, so each enumeration in the grid loop calls Column again
            // and every DataGrid gets its own column objects. A null variable list throws below,
            // while an empty one yields grids with no columns.
            var columns = View.Block.Schema.argument.variable_list?.OrderBy(va => va.index).Select(va => Column(va));
            if (columns == null)
            {
                throw new InvalidFormat(o)
                {
                    Detail = "no variable defined"
                };
            }

            return View.Draw(o, dc =>
            {
                var flip = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(interval)
                };

                var view = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Background = bgcolor
                };
                // One grid per split, laid out horizontally. Into fills child i with view i of the
                // current page, so the panel must hold only these grids in this order.
                for (var i = 0; i < (View.Block.Schema.argument.split_count ?? 1); i++)
                {
                    var grid = new DataGrid
                    {
                        RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                        GridLinesVisibility = DataGridGridLinesVisibility.None,
                        SelectionMode = DataGridSelectionMode.Single,
                        SelectionUnit = DataGridSelectionUnit.Cell,
                        BorderThickness = new Thickness(0),
                        IsHitTestVisible = false,
                        CanUserReorderColumns = false,
                        AutoGenerateColumns = false,
                        CanUserSortColumns = false,
                        CanUserDeleteRows = false,
                        Background = Brushes.Transparent,
                        Foreground = fgcolor,
                        IsReadOnly = true,
                        RowHeight = rowheight,
                        FontSize = fontsize,
                        HeadersVisibility = DataGridHeadersVisibility.None,
                        RowHeaderWidth = 0,
                        RowBackground = Brushes.Transparent
                    };
                    foreach (var it in columns)
                    {
                        grid.Columns.Add(it);
                    }

                    view.Children.Add(grid);
                }

                foreach (var i in View.Block.Then)
                {
                    if (i.Then == Interaction.Type.ShowValue)
                    {
                        // On a new value the timer is stopped, the data reloaded and page 1 shown.
                        // The timer restarts only when there is more than one page, so the first
                        // page stays up for a full interval.
                        i.ValueChanged(value => WPF.Draw(o, () =>
                        {
                            flip.Stop();
                            table.Load(value);
                            table.Into(view, 1);
                            if (table.Count > 1)
                            {
                                flip.Start();
                            }
                        }));
                    }
                }

                // Each tick advances one page; past the last page Move wraps back to the first.
                flip.Tick += (_, e) =>
                {
                    table.Move(1);
                    table.Into(view);
                };
                // Keeps the timer running only while the panel is in the visual tree.
                view.Unloaded += (_, e) => { flip.Stop(); };
                view.Loaded += (_, e) => { flip.Start(); };

                Common.Draw(dc, view);
            });
        }
    }

    public record DataContext(Block.IElement Block)
    {
        public record View(IEnumerable<Row> List);

        public record Page(IEnumerable<View> View)
        {
            public int Idx { get; init; }
        }

        /// <summary>
        /// Callbacks run after each render or clear with the page shown; Bind adds the one that
        /// reports the page number.
        /// </summary>
        private readonly List<Action<Page>> Then = new();
        private static readonly IEnumerable<Page> None = Enumerable.Empty<Page>();
        /// <summary>
        /// Starts on an empty sequence, so Current is null before any Load and Into clears the
        /// grids.
        /// </summary>
        private IEnumerator<Page> Iter = None.GetEnumerator();
        private IEnumerable<Page> Book = None;
        /// <summary>
        /// Variables whose string values may be inline image data that Load converts to bitmaps.
        /// </summary>
        private readonly IEnumerable<IProgram.Skd.Block.Variable> Icon = Block.Schema.argument?.variable_list?.Where(va =>
            va.variable_type == RallaVia.Block.Column.Icon) ?? Enumerable.Empty<IProgram.Skd.Block.Variable>();

        /// <summary>
        /// Reading Count re-runs the deferred page query held in Book.
        /// </summary>
        public int Count => Book.Count();

        /// <summary>
        /// Detaches every grid's items and reports an empty page numbered 1, so listeners still
        /// receive a page number.
        /// </summary>
        public void Clear(StackPanel elem)
        {
            Page page = new Page(Enumerable.Empty<View>()) { Idx = 1 };
            for (int i = 0; i < elem.Children.Count; i++)
            {
                if (elem.Children[i] is System.Windows.Controls.DataGrid grid)
                {
                    grid.ItemsSource = null;
                }
            }

            foreach (var it in Then)
            {
                it(page);
            }
        }

        /// <summary>
        /// Advances step pages. When the enumerator runs out it restarts and lands on the first
        /// page, so with 3 pages, moving 1 from page 3 shows page 1. With zero pages the restart
        /// finds nothing and no page is current.
        /// </summary>
        public void Move(int step)
        {
            for (int i = 0; i < step; i++)
            {
                if (!Iter.MoveNext())
                {
                    Iter = Book.GetEnumerator();
                    Iter.MoveNext();
                }
            }
        }

        /// <summary>
        /// Pages are 1-based: a fresh enumerator moved once sits on the first page.
        /// </summary>
        public void Into(StackPanel elem, int page)
        {
            Iter = Book.GetEnumerator();
            Move(page);
            Into(elem);
        }

        public void Into(StackPanel elem)
        {
            // With no current page (nothing loaded, or zero pages) the grids are cleared. The
            // second check then returns, since Clear leaves Iter unchanged.
            if (Iter.Current == null)
            {
                Clear(elem);
            }

            if (Iter.Current == null)
            {
                return;
            }

            for (int i = 0; i < elem.Children.Count; i++)
            {
                if (elem.Children[i] is System.Windows.Controls.DataGrid grid)
                {
                    // Grids beyond the page's view count get a null source and show nothing.
                    var ve = Iter.Current.View.ElementAtOrDefault(i);
                    grid.ItemsSource = ve?.List.Select(row => row.Dict);
                }
            }

            foreach (var it in Then)
            {
                it(Iter.Current);
            }
        }

        /// <summary>
        /// Splits rows into views of `rows` rows each and pads with empty views to a multiple of
        /// split_count. Each page then holds count views. Example: 7 rows, rows 3, split 2 give
        /// views of 3, 3 and 1. Then total is ceil(3/2)*2 = 4, so one empty view is added, giving
        /// pages [3,3] and [1,empty]. Chunk throws if rows is below 1.
        /// </summary>
        public void Load(IEnumerable<Row> data, int rows)
        {
            int count = Block.Schema.argument?.split_count ?? 1;
            var list = data.Chunk(rows).ToList();
            int total = (int)Math.Ceiling(list.Count / (double)count) * count;
            while (list.Count < total)
            {
                list.Add(Array.Empty<Row>());
            }

            while (list.Count > total)
            {
                list.RemoveAt(list.Count - 1);
            }

            Book = list.Select(view => new View(view)).Chunk(count).Select((views, i) => new Page(views) { Idx = i + 1 });
            // Resetting leaves Iter before the first page, so callers must Move or use Into(elem,
            // page) before a page is current.
            Iter = Book.GetEnumerator();
        }

        public void Load(IEnumerable<Row> data)
        {
            // Only icon-column values that are strings starting with "data:image" are replaced, by
            // a bitmap at the column width (default 16). A plain object stands in when conversion
            // returns null. All other values pass through unchanged.
            var rows = data.Select(row => new Row(row.Dict.ToDictionary(item => item.Key, item =>
            {
                var icon = Icon.FirstOrDefault(va => va.variable_key == item.Key);
                if (icon != null && item.Value is string val)
                {
                    if (!val.StartsWith("data:image"))
                    {
                        return item.Value;
                    }

                    return WPF.Bitmap(val, new Render.Size<int>() { w = icon.width ?? 16 }) ?? new object();
                }

                return item.Value;
            })));
            // Rows per view come from the schema row count, default 1.
            Load(rows, Block.Schema.argument?.row ?? 1);
        }

        public void Load(IEnumerable<IDictionary<string, object>> data)
        {
            // JSON string elements become their string value and any other JSON kind becomes its
            // raw text, e.g. the number 5 becomes "5" and an object its JSON source; non-JSON
            // values pass through.
            var rows = data.Select(row => new Row(row.ToDictionary(item => item.Key, item =>
            {
                switch (item.Value)
                {
                    case JsonElement element:
                    {
                        return element.ValueKind switch
                        {
                            JsonValueKind.String => element.GetString() ?? element.GetRawText(),
                            _ => element.GetRawText()
                        };
                    }
                    case string value:
                        return value;
                    default:
                        return item.Value;
                }
            })));
            Load(rows);
        }

        public void Load(object? data)
        {
            // Dispatches by runtime type. Rows pass straight through, and a string is parsed as a
            // JSON array of objects, with a null result treated as empty. Anything else loads zero
            // rows, leaving zero pages so Into clears the grids.
            switch (data)
            {
                case IEnumerable<Row> rows:
                    Load(rows);
                    break;
                case string json:
                    var result = JSON.Into<IEnumerable<IDictionary<string, object>>>(json, JSON.TEXT);
                    Load(result ?? Enumerable.Empty<IDictionary<string, object>>());
                    break;
                default:
                    Load(Enumerable.Empty<Row>());
                    break;
            }
        }

        public void Bind(IContext o, Scene p)
        {
            // Picks the first interaction that shows a value when this block's value changes as an
            // internal event and targets a different block; with none, no callback is added.
            var indicator = Block.When.FirstOrDefault(i =>
                i.Schema.todo.action == Interaction.Type.ShowValue && i.Schema.when.block_id ==
                Block.Schema.id &&
                i.Schema.on.evt == Interaction.Type.ValueChanged &&
                i.Schema.on.type == Interaction.Type.InternalEvent && i.Schema.then.block_id != Block.Schema.id);
            if (indicator != null)
            {
                Then.Add(page =>
                {
                    // Does nothing when there is no executor or the context is cancelled.
                    if (indicator.Execute == null)
                    {
                        return;
                    }

                    if (o.Cancelled())
                    {
                        return;
                    }

                    // Sends the page's 1-based Idx as the value, then executes with a new id from
                    // Nanoid.Alphabet(16) and no sensor values.
                    indicator.ValueContent(() => page.Idx);
                    var guid = Nanoid.Alphabet(16);
                    var par = Enumerable.Empty<Sensor.Value>();
                    var msg = new InteractionTriggered(guid, indicator);
                    var trg = new SensorTriggered(msg, par);
                    indicator.Execute(o, trg);
                });
            }
        }
    }
}
