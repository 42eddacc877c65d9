/*
 * Emits a HealthReported event with the counter's next value, then waits 60 seconds, in a loop run
 * by a context. Setup calls Enable whenever a ClientInitializing event arrives, and each Enable
 * call cancels the previous loop's context before starting a new one.
 */
using System;
using System.Threading.Tasks;
using static System.TimeSpan;

namespace RallaVia.Health
{
    internal record V1 : IHealth, IComponent
    {
        public interface ICounter
        {
            /// <summary>return a reported value</summary>
            object Next();
        }

        private ICounter Counter = null!;

        private IContext Running = null!;

        public void Enable(IContext o)
        {
            lock (this)
            {
                // The counter is created once under the lock, so later Enable calls reuse it.
                if (Counter is null)
                    Counter = new Counter();

                Running?.Cancel();
                // The loop runs on this derived context, which the next Enable call cancels.
                Running = o = o.Next();
            }

            o.Loop(async () =>
            {
                o.Emit(new HealthReported(Counter.Next()));

                await o.Wait(FromSeconds(60));
            });
        }

        public void Setup(IExpress app)
        {
            app.On<ClientInitializing>(TaskScheduler.Default, (_, e) =>
            {
                Enable(app.Context(e));
            });
        }
    }
}
