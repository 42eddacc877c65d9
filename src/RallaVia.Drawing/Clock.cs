/*
 * Shows a live clock as a text element drawn on a canvas and refreshed by a WPF DispatcherTimer.
 * The parameterless Paint reads a date format from the block's schema content and chooses how
 * often to refresh. Formats with seconds tick at a fixed delay. Other formats wait for the next
 * minute, hour or day boundary described by a Period. Each timer starts when its element loads and
 * stops when it unloads.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RallaVia.Drawing;

record Clock
{
    public record DrawContext(View View) : Render.IContent
    {
        public Task Paint(IContext o, string format, Period period)
        {
            var text = WPF.Textify(View.Block, string.Empty);

            void draw(Canvas dc)
            {
                var elem = text.Element;

                elem.Text = DateTime.Now.ToString(format);

                var timer = new DispatcherTimer();

                timer.Tick += (_, e) =>
                {
                    // The first tick comes at the boundary set on Loaded, and from then on it runs
                    // at the steady period. For example, loading at 10:15:42 with EveryMinute
                    // waits 18 s and then ticks every 60 s.
                    timer.Interval = period.Interval;

                    elem.Text = DateTime.Now.ToString(format);
                };

                elem.Unloaded += (_, e) =>
                {
                    timer.Stop();
                };

                elem.Loaded += (_, e) =>
                {
                    var now = DateTime.Now;
                    var next = period.Next(now);

                    // This is the wait until the next boundary, so updates line up with clock
                    // changes rather than with the load time.
                    timer.Interval = next - now;
                    timer.Start();

                    elem.Text = now.ToString(format);
                };

                Common.Draw(dc, new Border { Padding = WPF.Padding, Child = elem });
            }

            return View.Draw(o, draw);
        }

        public Task Paint(IContext o, string format)
        {
            var text = WPF.Textify(View.Block, string.Empty);

            // Formats containing ".fff" show milliseconds, so they update about 60 times a second;
            // other formats update once a second.
            var delay = TimeSpan.FromSeconds(format.Contains(".fff") ? 1.0 / 60 : 1);

            void draw(Canvas canvas)
            {
                var elem = text.Element;

                elem.Text = DateTime.Now.ToString(format);

                var timer = new DispatcherTimer { Interval = delay };

                timer.Tick += (_, e) =>
                {
                    elem.Text = DateTime.Now.ToString(format);
                };

                elem.Unloaded += (_, e) =>
                {
                    timer.Stop();
                };

                elem.Loaded += (_, e) =>
                {
                    timer.Start();
                };

                Common.Draw(canvas, new Border { Padding = WPF.Padding, Child = elem });
            }

            return View.Draw(o, draw);
        }

        public Task Paint(IContext o)
        {
            var format = ((Program.IElement<IProgram.Skd.Block>)View.Block).Schema.content?.Replace("YYYY", "yyyy").Replace("DD", "dd") ?? "yyyy/MM/dd";

            // ":ss" is checked first because "HH:mm:ss" also contains ":mm" and "HH".
            if (format.Contains(":ss"))
                return Paint(o, format);
            else if (format.Contains(":mm"))
                return Paint(o, format, new EveryMinute());
            else if (format.Contains("HH"))
                return Paint(o, format, new EveryHour());
            else
                return Paint(o, format, new EveryDay());
        }

        /// <summary>
        /// Next truncates to the minute and adds one, so 10:15:42 becomes 10:16:00.
        /// </summary>
        public record EveryMinute() : Period(

            TimeSpan.FromMinutes(1),

            dt => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0).AddMinutes(1)
        );

        public record EveryHour() : Period(

            TimeSpan.FromHours(1),

            dt => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0).AddHours(1)
        );

        /// <summary>
        /// dt.Date drops the time of day, which gives the next midnight.
        /// </summary>
        public record EveryDay() : Period(

            TimeSpan.FromDays(1),

            dt => dt.Date.AddDays(1)
        );

        public record Period(

            TimeSpan Interval,

            Func<DateTime, DateTime> Next
        );
    }
}
