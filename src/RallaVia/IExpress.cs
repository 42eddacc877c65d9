using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RallaVia;

/// <summary>
/// The app: its root context, the registry of parts and services, the event handlers and the
/// loop that runs until Quit.
/// </summary>
public interface IExpress : IContext
{
    /// <summary>
    /// The device's solution mode.
    /// </summary>
    public record Mode(string Type);

    public static readonly Mode Release = new(nameof(Release));
    public static readonly Mode Premise = new(nameof(Premise));
    public static readonly Mode Private = new(nameof(Private));

    /// <summary>
    /// The app type of the player.
    /// </summary>
    public const string Default = nameof(Default);

    public const string LOG = nameof(LOG);
    public const string VAR = nameof(VAR);
    public const string CNF = nameof(CNF);
    public const string SRC = nameof(SRC);
    public const string OTA = nameof(OTA);

    public static readonly Variable RALLAVIA_VERSION = Variable.RALLAVIA_VERSION;
    public static readonly Variable RALLAVIA_APPMODE = Variable.RALLAVIA_APPMODE;
    public static readonly Variable RALLAVIA_APPFLAVOR = Variable.RALLAVIA_APPFLAVOR;
    public static readonly Variable RALLAVIA_HTTPTIMEOUT = Variable.RALLAVIA_HTTPTIMEOUT;
    public static readonly Variable RALLAVIA_HTTPRETRYDELAY = Variable.RALLAVIA_HTTPRETRYDELAY;
    public static readonly Variable RALLAVIA_LASTBOOTUP = Variable.RALLAVIA_LASTBOOTUP;
    public static readonly Variable RALLAVIA_LIBVLCOPTIONS = Variable.RALLAVIA_LIBVLCOPTIONS;
    public static readonly Variable RALLAVIA_PLAYLISTRETRYDELAY = Variable.RALLAVIA_PLAYLISTRETRYDELAY;

    public delegate Task AsyncEventHandler<E>(object? sender, E e);

    string Type { get; }

    void On<T>(EventHandler<CloudEvent<T>> cb);
    void On<T>(AsyncEventHandler<CloudEvent<T>> cb);
    void On<T>(TaskScheduler s, EventHandler<CloudEvent<T>> cb);
    void On<T>(TaskScheduler s, AsyncEventHandler<CloudEvent<T>> cb);
    void Once<T>(AsyncEventHandler<CloudEvent<T>> cb);

    /// <summary>
    /// Registers impl under T (and under the interfaces it implements) and runs its Setup.
    /// </summary>
    void Use<T>(T impl);
    void Use<V>(IConfig4<V> cfg);
    void Use<T>(IComponent<T> c);
    void Service<T>(T impl);

    void Home(Assembly asm);
    Task Loop(TaskScheduler s);
    void Quit();
    void Quit(Action<IContext> onQuit);

    event EventHandler<Exception>? ErrorEmitted;
    event EventHandler<CloudEvent>? EventEmitted;

    public class App : IContext.Scope, IExpress
    {
        readonly ConcurrentDictionary<Type, object> services = new();
        readonly ConcurrentDictionary<Type, List<Func<object?, CloudEvent, Task?>>> handlers = new();
        readonly ConditionalWeakTable<CloudEvent, IContext> carriers = new();
        readonly List<object> setup = new();
        readonly List<IFinalize> finals = new();
        readonly List<Action<IContext>> quits = new();
        /// <summary>
        /// Continuations run asynchronously, so the rest of Loop does not run inline inside
        /// TrySetResult on the quit task.
        /// </summary>
        readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Assembly? home;
        volatile bool exiting;

        public App(string type) : base(null!, null, CloudEvent.New(type), new CancellationTokenSource())
        {
            Type = type;
        }

        public string Type { get; }

        public event EventHandler<Exception>? ErrorEmitted;
        public event EventHandler<CloudEvent>? EventEmitted;

        internal override App Root => this;

        public void On<T>(EventHandler<CloudEvent<T>> cb) => Handle<T>((a, e) => { cb(a!, e); return null; });

        public void On<T>(AsyncEventHandler<CloudEvent<T>> cb) => Handle<T>((a, e) => cb(a, e));

        public void On<T>(TaskScheduler s, EventHandler<CloudEvent<T>> cb)
            => Handle<T>((a, e) => Task.Factory.StartNew(() => cb(a!, e), CancellationToken.None, TaskCreationOptions.DenyChildAttach, s));

        /// <summary>
        /// Unwrap makes the returned task follow the handler's own task, not just its start on s,
        /// so its faults reach Raise.
        /// </summary>
        public void On<T>(TaskScheduler s, AsyncEventHandler<CloudEvent<T>> cb)
            => Handle<T>((a, e) => Task.Factory.StartNew(() => cb(a, e), CancellationToken.None, TaskCreationOptions.DenyChildAttach, s).Unwrap());

        public void Once<T>(AsyncEventHandler<CloudEvent<T>> cb)
        {
            var once = 0;
            // Exchange lets exactly one event through, even when two are raised at once. The
            // handler stays listed and returns null for every later event.
            Handle<T>((a, e) => Interlocked.Exchange(ref once, 1) == 0 ? cb(a, e) : null);
        }

        void Handle<T>(Func<object?, CloudEvent<T>, Task?> cb)
        {
            var list = handlers.GetOrAdd(typeof(T), _ => new());
            lock (list)
                list.Add((a, e) => cb(a, (CloudEvent<T>)e));
        }

        /// <summary>
        /// Hands the event to EventEmitted and to each handler of its data type in turn; a failing
        /// handler is reported and the others still run.
        /// </summary>
        internal void Raise(IContext o, CloudEvent e)
        {
            Report(() => EventEmitted?.Invoke(o, e));
            // The event must be a constructed CloudEvent<T>. Its first type argument picks the
            // handler list, which is what makes the cast in Handle hold.
            if (!handlers.TryGetValue(e.GetType().GetGenericArguments()[0], out var list))
                return;
            // Handlers run on a copy taken under the lock. A handler that registers another one
            // neither breaks the loop nor waits on the lock, and the new handler sees only later
            // events.
            Func<object?, CloudEvent, Task?>[] snapshot;
            lock (list)
                snapshot = list.ToArray();
            foreach (var h in snapshot)
            {
                try
                {
                    // Handler tasks are not awaited, so Raise returns before async handlers
                    // finish. Only a fault is reported later, unwrapped from its
                    // AggregateException; a cancelled task reports nothing.
                    if (h(o, e) is Task t && !t.IsCompletedSuccessfully)
                        _ = t.ContinueWith(x => Error(o, x.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception err)
                {
                    Error(o, err);
                }
            }
        }

        internal void Error(IContext o, Exception e)
        {
            // Cancellation is how work ends after Quit, so it is not reported as an error.
            if (e is OperationCanceledException)
                return;
            Report(() => ErrorEmitted?.Invoke(o, e));
        }

        /// <summary>
        /// A throwing listener is swallowed, so reporting never fails the caller.
        /// </summary>
        static void Report(Action cb)
        {
            try { cb(); } catch (Exception) { }
        }

        /// <summary>
        /// The weak table keeps no event alive; the context goes when the event does.
        /// </summary>
        internal void Carry(CloudEvent e, IContext o) => carriers.AddOrUpdate(e, o);

        internal IContext? Carrier(CloudEvent e) => carriers.TryGetValue(e, out var o) ? o : null;

        public void Use<T>(T impl) => Register(typeof(T), impl!);

        public void Use<V>(IConfig4<V> cfg) => Register(typeof(IConfig4<V>), cfg);

        public void Use<T>(IComponent<T> c) => Register(typeof(IComponent<T>), c);

        public void Service<T>(T impl) => Register(typeof(T), impl!);

        /// <summary>
        /// A part is set up once, however many names it is registered under.
        /// </summary>
        internal void Register(Type t, object impl)
        {
            services[t] = impl;
            foreach (var i in impl.GetType().GetInterfaces().Append(impl.GetType()))
                if (Names(i))
                    services[i] = impl;
            // Only the first IConfig4<> the type implements also names it as Config5.IElement<V>.
            var store = impl.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConfig4<>));
            if (store is not null)
                services[typeof(Config5.IElement<>).MakeGenericType(store.GetGenericArguments())] = impl;
            lock (setup)
            {
                // Identity, not equality, decides here. A second Register of the same instance
                // only adds names, while an equal but distinct record is set up again.
                if (setup.Any(x => ReferenceEquals(x, impl)))
                    return;
                setup.Add(impl);
                if (impl is IFinalize f)
                    finals.Add(f);
            }
            // Setup runs outside the lock. Each IComponent<X> then gets X from the registry, so X
            // must be registered first or Resolve throws NotAvailable.
            if (impl is IComponent c)
                c.Setup(this);
            foreach (var i in impl.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IComponent<>)))
                i.GetMethod(nameof(IComponent.Setup))!.Invoke(impl, [this, Resolve(i.GetGenericArguments()[0], this)]);
        }

        /// <summary>
        /// Marker interfaces and System interfaces such as IDisposable are left out, so parts don't
        /// overwrite one another under them.
        /// </summary>
        static bool Names(Type i)
            => i != typeof(IComponent) && i != typeof(IFinalize) && i != typeof(object)
            && !(i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IComponent<>))
            && i.Namespace?.StartsWith("System") != true;

        internal object Resolve(Type t, IContext o)
            => services.TryGetValue(t, out var v) ? v : throw new NotAvailable(o) { Detail = $"{t.Name} is not registered" };

        internal object? Find(Type t) => services.TryGetValue(t, out var v) ? v : null;

        public void Home(Assembly asm) => home = asm;

        public override DirectoryInfo Home(string key)
        {
            // Home("LOG") gives LocalApplicationData/<name>/LOG, created if missing. The name
            // comes from Home(asm), else the entry assembly, else "RallaVia".
            var name = (home ?? Assembly.GetEntryAssembly())?.GetName().Name ?? "RallaVia";
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), name, key));
        }

        /// <summary>
        /// Raises ClientInitializing on the scheduler and ends once Quit has run.
        /// </summary>
        public async Task Loop(TaskScheduler s)
        {
            await Task.Factory.StartNew(() => Emit(new ClientInitializing()), CancellationToken.None, TaskCreationOptions.DenyChildAttach, s);
            await ended.Task;
        }

        public void Quit(Action<IContext> onQuit)
        {
            lock (quits)
                quits.Add(onQuit);
        }

        /// <summary>
        /// Cancels the app, then runs the quit hooks and every Final on a context of their own.
        /// </summary>
        public void Quit()
        {
            if (exiting)
                return;
            exiting = true;
            // The app's token is already cancelled at this point, so the hooks and Finals get a
            // context on a fresh source.
            Cancel();
            var o = Next(new CancellationTokenSource());
            // Quit returns before any hook runs. Hooks run in registration order, then Finals in
            // setup order; each failure is reported and the rest still run, and only then does
            // Loop end.
            _ = Task.Run(async () =>
            {
                Action<IContext>[] hooks;
                lock (quits)
                    hooks = quits.ToArray();
                foreach (var h in hooks)
                    try { h(o); } catch (Exception e) { Error(o, e); }
                IFinalize[] all;
                lock (setup)
                    all = finals.ToArray();
                foreach (var f in all)
                    try { await f.Final(o); } catch (Exception e) { Error(o, e); }
                ended.TrySetResult();
            });
        }

        internal bool IsExiting => exiting;
    }
}

public static class IExpressEx
{
    /// <summary>
    /// Registers a part, typed IComponent, under T. Extensions, so that a value that is both a T
    /// and an IComponent picks the instance forms.
    /// </summary>
    public static void Use<T>(this IExpress app, IComponent c) => ((IExpress.App)app).Register(typeof(T), c);

    public static void Service<T>(this IExpress app, IComponent c) => ((IExpress.App)app).Register(typeof(T), c);
}
