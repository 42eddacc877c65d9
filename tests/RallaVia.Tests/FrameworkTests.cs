using RallaVia;

// The web server, the settings stores and isolated storage are one per process: collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaVia.Tests;

public class FrameworkTests
{
    /// <summary>
    /// Counts its Setup calls and records whether Final ran. It is registered both as a component
    /// and as the IFinalize service.
    /// </summary>
    record Part : IComponent, IFinalize
    {
        public int Setups;
        public bool Finalized;
        public void Setup(IExpress app) => Setups++;
        public Task Final(IContext o) { Finalized = true; return Task.CompletedTask; }
    }

    record Ping(int N);

    [Fact]
    public async Task Loop_RaisesClientInitializing_AndEndsAfterQuitRunsFinal()
    {
        var app = new IExpress.App(IExpress.Default);
        var part = new Part();
        // Use calls Setup exactly once, as the first assertion checks.
        app.Use(part);
        // As the IFinalize service, its Final is expected to run when the loop ends.
        app.Service<IFinalize>(part);
        // Quitting on the loop's first event makes Loop return as soon as it has begun.
        app.On<ClientInitializing>((_, e) => app.Quit());
        await app.Loop(TaskScheduler.Default).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, part.Setups);
        Assert.True(part.Finalized);
        Assert.True(app.Cancelled());
        Assert.Same(part, app.Get<Part>());
    }

    [Fact]
    public async Task Emit_ReachesSyncAndAsyncHandlers_AndAFailureReachesErrorEmitted()
    {
        var app = new IExpress.App(IExpress.Default);
        var got = new List<string>();
        var errors = new List<Exception>();
        app.ErrorEmitted += (_, e) => { lock (errors) errors.Add(e); };
        var done = new TaskCompletionSource();
        // The throwing handler comes first. The other handlers still run, and Emit returns
        // normally while the exception goes to ErrorEmitted.
        app.On<Ping>((_, e) => throw new InvalidOperationException("boom"));
        app.On<Ping>((_, e) => { lock (got) got.Add("sync" + e.Data.N); });
        app.On<Ping>(async (_, e) => { await Task.Yield(); lock (got) got.Add("async" + e.Data.N); done.SetResult(); });
        var o = app.Emit(new Ping(1));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Sorted, because the sync and async handlers finish in no fixed order.
        Assert.Equal(["async1", "sync1"], got.Order());
        Assert.IsType<InvalidOperationException>(Assert.Single(errors));
        Assert.Equal(1, ((CloudEvent<Ping>)o.Event).Data.N);
    }

    [Fact]
    public async Task Cancel_EndsWaitAndLoop_WithTheReasonGiven()
    {
        var app = new IExpress.App(IExpress.Default);
        var o = app.Context();
        var runs = 0;
        // Each round waits 10 ms on the context, so the loop keeps going until it is cancelled.
        var loop = o.Loop(async () => { runs++; await o.Wait(TimeSpan.FromMilliseconds(10)); });
        var wait = o.Wait();
        // Gives the loop time for at least one round, which runs > 0 checks.
        await Task.Delay(50);
        o.Cancel(new NotReady(o) { Detail = "stop" });
        // Wait throws the very reason given to Cancel, not a plain cancellation.
        var e = await Assert.ThrowsAsync<NotReady>(() => wait.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("stop", e.Detail);
        // The loop itself ends without throwing.
        await loop.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(runs > 0);
    }

    [Fact]
    public async Task ChildContext_EndsWithItsParent_NotTheOtherWayRound()
    {
        var app = new IExpress.App(IExpress.Default);
        var parent = app.Context();
        var child = parent.Context();
        // Cancelling a child leaves the parent running.
        child.Cancel();
        Assert.False(parent.Cancelled());
        var other = parent.Context();
        var wait = other.Wait();
        // A part that runs while the parent is still being cancelled sees its own end too.
        bool? seen = null;
        parent.Cancelled(() => seen = other.Context().Cancelled());
        parent.Cancel();
        // The callback ran during Cancel itself.
        Assert.True(seen);
        Assert.True(other.Cancelled());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait.WaitAsync(TimeSpan.FromSeconds(5)));
        // The parent's end stays within the parent: the app it came from goes on.
        Assert.False(app.Cancelled());
    }

    [Fact]
    public void Job_FailedWithoutAReason_ReportsFail()
    {
        // A job two of three steps in, as a backend job reports its progress.
        var job = new IBackend.JobOTA { Progress = { Total = 3, Done = 2 } };
        // The cast picks the string overload with a null reason. The job still fails, with an
        // empty error.
        job.Fail((string?)null);
        Assert.Equal(Domain.Progress.Fail, job.Progress.Type);
        job.Fail("later");
        // A later Fail does not overwrite the first one: the error stays empty, not "later".
        Assert.Equal(string.Empty, job.Progress.Error);
    }
}
