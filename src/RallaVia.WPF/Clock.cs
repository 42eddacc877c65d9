/*
 * Shows the current time in a text block, using a format taken from the view data, and refreshes
 * it on a timer whose pace follows the finest unit in that format. Paint(IContext) picks between
 * two drawing paths: formats with seconds or fractions tick at a fixed delay, while minute, hour
 * and day formats line up their first tick with the next boundary and then tick at a steady
 * interval. In both paths the timer starts when the text block loads and stops when it unloads.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using V4;

namespace RallaVia.WPF
{
    internal record Clock()
    {
        public record DrawContext(V4.View View) : IDrawContext
        {
            /// <summary>
            /// Interval is the steady period between ticks, and Next maps a time to the next
            /// boundary, which sets when the first tick fires.
            /// </summary>
            public record Clock(TimeSpan Interval, Func<DateTime, DateTime> Next);

            /// <summary>
            /// At 10:42:37, Next gives 10:43:00, so the first tick comes 23 seconds after load.
            /// </summary>
            private static readonly Clock EveryMinute = new (
                TimeSpan.FromMinutes(1), now => new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1));

            private static readonly Clock EveryHour = new(
                TimeSpan.FromHours(1), now => new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1));

            /// <summary>
            /// Next is the following midnight, because Date drops the time of day.
            /// </summary>
            private static readonly Clock EveryDay = new(
                TimeSpan.FromDays(1), now => now.Date.AddDays(1));

            public Task Paint(IContext o)
            {
                // The replacements map "YYYY" and "DD" to the .NET year and day specifiers; null
                // content makes the whole chain null, which falls back to "yyyy/MM/dd".
                var format = View.Data.content?.Replace("YYYY", "yyyy").Replace("DD", "dd") ?? "yyyy/MM/dd";
                // The checks go from the finest unit to the coarsest, so "HH:mm:ss" is caught here
                // before the ":mm" branch.
                if (format.Contains(":ss"))
                {
                    // With ".fff", 1/60 s is about 16.7 ms, which gives roughly 60 updates a
                    // second; otherwise it updates once a second, with no alignment to the second
                    // boundary.
                    var delay = format.Contains(".fff") ? TimeSpan.FromSeconds(1 / 60.0) : TimeSpan.FromSeconds(1.0);
                    return Paint(o, format, delay);
                }
                else if (format.Contains(":mm"))
                {
                    return Paint(o, format, EveryMinute);
                }
                else if (format.Contains("HH"))
                {
                    return Paint(o, format, EveryHour);
                }
                else
                {
                    return Paint(o, format, EveryDay);
                }
            }

            public Task Paint(IContext o, string format, Clock clock)
            {
                return View.Draw(o, canvas =>
                {
                    var text = Common.TextBlock(View.Data);

                    var formatted = new Border
                    {
                        Padding = new Thickness(0),
                        Child = text,
                    };

                    var timer = new DispatcherTimer();
                    timer.Tick += (_, e) =>
                    {
                        // The first tick uses the partial wait set at load; resetting to the full
                        // Interval keeps later ticks on each following boundary.
                        timer.Interval = clock.Interval;
                        text.Text = DateTime.Now.ToString(format);
                    };

                    text.Unloaded += (_, e) =>
                    {
                        timer.Stop();
                    };

                    text.Loaded += (_, e) =>
                    {
                        var now = DateTime.Now;
                        var next = clock.Next(now);
                        // Because the alignment is recomputed on every Loaded, a block that is
                        // unloaded and loaded again lines up once more.
                        timer.Interval = next - now;
                        timer.Start();

                        // The text is filled in at once, so it isn't blank until the first tick.
                        text.Text = now.ToString(format);
                    };

                    Common.Draw(canvas, formatted);
                });
            }

            public Task Paint(IContext o, string format, TimeSpan delay)
            {
                return View.Draw(o, canvas =>
                {
                    var text = Common.TextBlock(View.Data);

                    var formatted = new Border
                    {
                        Padding = new Thickness(0),
                        Child = text,
                    };

                    var timer = new DispatcherTimer
                    {
                        Interval = delay
                    };
                    timer.Tick += (_, e) =>
                    {
                        text.Text = DateTime.Now.ToString(format);
                    };

                    text.Unloaded += (_, e) =>
                    {
                        timer.Stop();
                    };

                    text.Loaded += (_, e) =>
                    {
                        // No text is set here, so the block shows whatever TextBlock gave it until
                        // the first tick, one delay later.
                        timer.Start();
                    };

                    Common.Draw(canvas, formatted);
                });
            }
        }
    };
}
