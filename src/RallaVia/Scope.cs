namespace RallaVia;

public partial interface IContext
{
    /// <summary>
    /// The context the app hands out. Its cancellation is linked to its parent's when first asked
    /// for, so the many contexts of raised events cost nothing until they are waited on.
    /// </summary>
    public class Scope : IContext
    {
        readonly IExpress.App app;
        readonly Scope? parent;
        CancellationTokenSource? cts;
        Exception? reason;

        protected Scope(IExpress.App app, Scope? parent, CloudEvent e, CancellationTokenSource? cts)
        {
            this.app = app;
            this.parent = parent;
            this.cts = cts;
            Event = e;
        }

        internal virtual IExpress.App Root => app;

        public CloudEvent Event { get; }

        /// <summary>
        /// Builds a Scope&lt;T&gt; whose T is the first generic argument of the event's type, else
        /// object: a CloudEvent&lt;string&gt; gives a Scope&lt;string&gt;. Reflection is needed
        /// because the Scope&lt;T&gt; constructor is private.
        /// </summary>
        internal static Scope New(IExpress.App app, Scope? parent, CloudEvent e, CancellationTokenSource? cts = null)
            => (Scope)Activator.CreateInstance(typeof(Scope<>).MakeGenericType(e.GetType().IsGenericType ? e.GetType().GetGenericArguments()[0] : typeof(object)),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [app, parent, e, cts], null)!;

        public IContext Emit<T>(T data)
        {
            // An exception goes to the app's error path instead of being raised, and a CloudEvent
            // is raised as itself rather than wrapped in a CloudEvent<CloudEvent>.
            if (data is Exception err)
                return Emit(err);
            if (data is CloudEvent ce)
                return Emit(ce);
            return Emit(new CloudEvent<T>(data));
        }

        public IContext Emit(Exception e)
        {
            Root.Error(this, e);
            return this;
        }

        public IContext Emit(CloudEvent e)
        {
            // Each raised event gets a child scope, so cancelling this scope also makes the
            // handlers' scopes report Cancelled. The scope is carried with the event before any
            // handler runs.
            var o = New(Root, this, e);
            Root.Carry(e, o);
            Root.Raise(o, e);
            return o;
        }

        public IContext Emit<T>(TaskScheduler s, T data)
        {
            if (data is Exception err)
                return Emit(err);
            var e = data as CloudEvent ?? new CloudEvent<T>(data);
            var o = New(Root, this, e);
            Root.Carry(e, o);
            // The raise is queued on s and not awaited, so the new scope is returned before any
            // handler runs. CancellationToken.None keeps the raise from being skipped.
            Task.Factory.StartNew(() => Root.Raise(o, e), CancellationToken.None, TaskCreationOptions.DenyChildAttach, s);
            return o;
        }

        public T Get<T>() => (T)Root.Resolve(typeof(T), this);

        public T Service<T>() => Get<T>();

        public string? Get(Variable name)
            => Root.Find(typeof(Variable.ICache)) is Variable.ICache v ? v.Get(name) : Environment.GetEnvironmentVariable(name.Name);

        public Config5.IElement<T> Cfg<T>() => (Config5.IElement<T>)Root.Resolve(typeof(Config5.IElement<T>), this);

        public virtual DirectoryInfo Home(string key) => Root.Home(key);

        public IContext Context() => New(Root, this, Event);

        /// <summary>
        /// Reuses the scope carried with e, else makes a new child of the root. The cast throws if
        /// the carried scope is not a Scope&lt;T&gt;.
        /// </summary>
        public IContext<T> Context<T>(CloudEvent<T> e) => (IContext<T>)(Root.Carrier(e) ?? New(Root, Root, e));

        /// <summary>
        /// A child of the root, not of this scope, so cancelling this scope does not reach it.
        /// </summary>
        public IContext Next() => New(Root, Root, Event);

        internal IContext Next(IContext parent) => New(Root, (Scope)parent, Event);

        /// <summary>
        /// With no parent, only the given source can cancel it.
        /// </summary>
        public IContext Next(CancellationTokenSource cts) => New(Root, null, Event, cts);

        public IContext<T> Next<T>(CloudEvent<T> e) => (IContext<T>)New(Root, Root, e);

        public bool Exiting() => Root.IsExiting;

        /// <summary>
        /// The source is created on first use. Linking to the parent's token makes the parent
        /// create its own source too, and so on up to the root.
        /// </summary>
        CancellationTokenSource Source()
        {
            lock (this)
                return cts ??= parent is null ? new() : CancellationTokenSource.CreateLinkedTokenSource(parent.Cancellation());
        }

        public void Cancel() => Source().Cancel();

        public void Cancel(Exception reason)
        {
            // Only the first reason is kept.
            lock (this)
                this.reason ??= reason;
            Source().Cancel();
        }

        public void Cancel(TimeSpan after) => Source().CancelAfter(after);

        /// <summary>
        /// Reads without creating a source, so polling stays cheap. A cancelled ancestor counts
        /// even before any link exists.
        /// </summary>
        public bool Cancelled()
        {
            CancellationTokenSource? c;
            lock (this)
                c = cts;
            return (c?.IsCancellationRequested ?? false) || (parent?.Cancelled() ?? false);
        }

        public void Cancelled(Action cb) => Cancellation().Register(cb);

        public CancellationToken Cancellation() => Source().Token;

        /// <summary>
        /// An ancestor's reason applies only while that ancestor is cancelled.
        /// </summary>
        Exception? Reason()
        {
            lock (this)
                if (reason is not null)
                    return reason;
            return parent?.Cancelled() == true ? parent.Reason() : null;
        }

        public Task Wait() => Wait(Timeout.InfiniteTimeSpan);

        /// <summary>
        /// Ends only by time or by cancellation. On cancellation it throws the reason given to
        /// Cancel if there is one, else the OperationCanceledException itself.
        /// </summary>
        public async Task Wait(TimeSpan d)
        {
            var token = Cancellation();
            try
            {
                await Task.Delay(d, token);
            }
            catch (OperationCanceledException) when (Reason() is Exception e)
            {
                throw e;
            }
        }

        public Task Then(Func<Task> cb) => Task.Run(cb);

        public Task Then(Action cb) => Task.Run(cb);

        public Task<T> Then<T>(Func<Task<T>> cb) => Task.Run(cb);

        public Task Loop(Func<Task> cb) => Loop(cb, e =>
        {
            Emit(e);
            return Task.CompletedTask;
        });

        /// <summary>
        /// A failing callback goes to fail and the loop goes on; only cancellation ends it.
        /// </summary>
        public async Task Loop(Func<Task> cb, Func<Exception, Task> fail)
        {
            // Hands the task back to the caller before the first callback runs.
            await Task.Yield();
            while (!Cancelled())
            {
                try
                {
                    await cb();
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    try { await fail(e); } catch (OperationCanceledException) { }
                }
            }
        }

        public async Task Loop(TimeSpan every, Func<Task> cb)
        {
            await Task.Yield();
            while (!Cancelled())
            {
                try { await cb(); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Emit(e); }
                // Wait throws once the scope is cancelled, which ends the loop.
                try { await Wait(every); }
                catch (Exception) { break; }
            }
        }

        public async Task Loop<T>(IEnumerable<T> items, Func<T, Task> cb)
        {
            await Task.Yield();
            // Runs over the items again and again until cancelled, enumerating them anew on every
            // pass. An empty sequence ends it at once.
            while (!Cancelled() && items.Any())
            {
                foreach (var item in items)
                {
                    if (Cancelled())
                        break;
                    try { await cb(item); }
                    catch (OperationCanceledException) { }
                    catch (Exception e) { Emit(e); }
                }
            }
        }

        public override string ToString() => $"{GetType().Name}({Event.Id})";
    }

    /// <summary>
    /// Only adds the event's type to the context; instances are built through New.
    /// </summary>
    class Scope<T> : Scope, IContext<T>
    {
        Scope(IExpress.App app, Scope? parent, CloudEvent e, CancellationTokenSource? cts) : base(app, parent, e, cts) { }
    }
}
