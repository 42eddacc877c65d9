namespace RallaVia;

/// <summary>
/// Where a part runs: the event that started it, its cancellation (a child ends with its parent,
/// not the other way round), the services, settings and variables of the app, and the events it
/// raises.
/// </summary>
public partial interface IContext
{
    CloudEvent Event { get; }

    /// <summary>
    /// Raises the event to the On&lt;T&gt; handlers and returns the child context that carries it.
    /// An Exception is reported to ErrorEmitted instead; a CloudEvent is raised as it is.
    /// </summary>
    IContext Emit<T>(T data);
    IContext Emit(Exception e);
    IContext Emit(CloudEvent e);

    /// <summary>
    /// Raises the event on the scheduler, so that the handlers do not run under the caller's lock.
    /// </summary>
    IContext Emit<T>(TaskScheduler s, T data);

    static IContext Emit<T>(IContext o, T data) => o.Emit(data);

    T Get<T>();
    T Service<T>();
    string? Get(Variable name);
    Config5.IElement<T> Cfg<T>();
    DirectoryInfo Home(string key);

    /// <summary>
    /// A child context that carries the same event.
    /// </summary>
    IContext Context();
    IContext<T> Context<T>(CloudEvent<T> e);

    /// <summary>
    /// A fresh context of the app that carries this context's event; with a token source, ended
    /// by it alone (work that must outlive the app's end).
    /// </summary>
    IContext Next();
    IContext Next(CancellationTokenSource cts);
    IContext<T> Next<T>(CloudEvent<T> e);

    bool Exiting();
    void Cancel();
    void Cancel(Exception reason);
    void Cancel(TimeSpan after);
    bool Cancelled();
    void Cancelled(Action cb);
    CancellationToken Cancellation();

    /// <summary>
    /// Ends when the context is cancelled, throwing the reason given to Cancel, else
    /// OperationCanceledException.
    /// </summary>
    Task Wait();
    Task Wait(TimeSpan d);

    Task Then(Func<Task> cb);
    Task Then(Action cb);
    Task<T> Then<T>(Func<Task<T>> cb);

    /// <summary>
    /// Runs cb again and again until the context is cancelled; a failure is reported (or handed
    /// to fail, which waits before the next run).
    /// </summary>
    Task Loop(Func<Task> cb);
    Task Loop(Func<Task> cb, Func<Exception, Task> fail);
    Task Loop(TimeSpan every, Func<Task> cb);
    Task Loop<T>(IEnumerable<T> items, Func<T, Task> cb);

    /// <summary>
    /// A lock-protected cell; Set returns the previous value.
    /// </summary>
    public class Atomic<T>
    {
        T value;

        public Atomic() : this(default!) { }

        public Atomic(T v) => value = v;

        public T Get() { lock (this) return value; }

        public T Set(T v)
        {
            lock (this)
            {
                var prev = value;
                value = v;
                return prev;
            }
        }

        public bool Set(T v, out T prev)
        {
            prev = Set(v);
            return true;
        }

        public static implicit operator T(Atomic<T> a) => a.Get();
    }

    /// <summary>
    /// A value made once, on first use.
    /// </summary>
    public class LazyLoad<T>(Func<IContext, T> load)
    {
        bool loaded;
        T value = default!;

        public T Load(IContext o)
        {
            lock (this)
            {
                if (!loaded)
                {
                    value = load(o);
                    loaded = true;
                }
                return value;
            }
        }
    }

    /// <summary>
    /// A value made once by the first Then and shared until Reset; Next chains after the last.
    /// </summary>
    public class Future<T>
    {
        Task<T>? task;

        public Task<T> Then(Func<Task<T>> cb)
        {
            lock (this)
            {
                if (task is null || task.IsFaulted || task.IsCanceled)
                    task = cb();
                return task;
            }
        }

        public Task Next(Func<Task<T>> cb)
        {
            lock (this)
            {
                var prev = task;
                task = prev is null ? cb() : prev.ContinueWith(_ => cb()).Unwrap();
                return task;
            }
        }

        public void Reset()
        {
            lock (this) task = null;
        }
    }

    /// <summary>
    /// A latch: Wait ends once Resolve is called, until Reset.
    /// </summary>
    public class Awaitable
    {
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Resolve() { lock (this) done.TrySetResult(); }

        public bool Resolved() { lock (this) return done.Task.IsCompleted; }

        public void Reset()
        {
            lock (this)
                if (done.Task.IsCompleted)
                    done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task Wait(IContext o)
        {
            Task t;
            lock (this) t = done.Task;
            return t.WaitAsync(o.Cancellation());
        }
    }
}

public interface IContext<T> : IContext { }

public static class IContextEx
{
    /// <summary>
    /// A context under parent that carries o's event. An extension, so that Next(new()) picks the
    /// token-source form.
    /// </summary>
    public static IContext Next(this IContext o, IContext parent) => ((IContext.Scope)o).Next(parent);
}
