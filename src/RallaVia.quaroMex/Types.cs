/*
 * Plays advertisements from a remote playlist. Component setup registers the player and remote
 * services, drops the per-context configuration when a device terminates, and loads that
 * configuration from JSON. Playlist keeps each reply item as a JSON file in a directory, and
 * Peek/Pop walk those files in name order. Playitem downloads its media once in the background
 * through FailOnce and LazyTask and caches the file. Playable ties one item to its playlist so
 * that playing it advances the list and prefetches the next item.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RallaVia.quaroMex;

using ReadFrom = System.ValueTuple<string, string>;

public record Component {
    public static readonly IComponent V1 = new V1();
}

internal record V1 : IComponent {
    /// <summary>
    /// The IConfig4 service must already be registered, because its JSON section "quaroMex" is read
    /// here and applied to the app.
    /// </summary>
    public void Setup(IExpress app) {
        app.Service<Advertise.IPlayer<Advertise.IProvider.quaroMex>>(new Player());
        app.Service<IRemote>(new Remote());
        app.On<DeviceTerminated>((_, e) => {
            var o = app.Context(e);
            o.Cfg<Advertise.IProvider.quaroMex>().Drop(o);
        });
        var cc = app.Service<IConfig4>();
        app.Use(cc.JSON<Advertise.IProvider.quaroMex>("quaroMex")!);
    }
}

internal record Media(Playable Item) : Advertise.IMedia {
    public Task<FileInfo> Fetch(IContext o) {
        return Task.FromResult(Item.Fetch(o));
    }

    public Task<FileInfo> Play(IContext o) {
        return Task.FromResult(Item.Play(o));
    }

    public async Task End(IContext o) {
        var http = o.Service<HTTP.IFetch>();
        var uris = Item.Playitem.Got.impression.Split(' ')
            .Select(x => Uri.TryCreate(x, UriKind.Absolute, out var u) ? u : null)
            .Where(uri => uri != null).Cast<Uri>();

        // Requests are sent one at a time, and cancellation is checked before each one, so a
        // cancel skips all the remaining URIs. Each response is disposed at once because only
        // sending the request matters.
        foreach (var uri in uris) {
            if (o.Cancelled())
                break;

            await o.Then(async () => {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                using var resp = await http.Fetch(o, req);
            });
        }
    }

    public Task End(IContext o, Exception ex) {
        throw new NotImplementedException();
    }
}

/// <summary>
/// Keeps at most one task running. A Launch call made while a task is running gets that same task
/// back, and its callback is ignored.
/// </summary>
public record LazyTask {
    public Task? Running;

    public Task Launch(IContext o, Func<Task> cb) {
        // The lock makes the check-and-set atomic. Cancellation is swallowed and other exceptions
        // go to o.Emit, so the returned task does not fault; the finally block clears Running so
        // the next Launch starts fresh.
        lock (this)
            return Running ??= Task.Run(async () => {
                try {
                    await cb();
                } catch (OperationCanceledException) {
                } catch (Exception e) {
                    o.Emit(e);
                } finally {
                    lock (this)
                        Running = null;
                }
            });
    }
}

/// <summary>
/// Once Result is set it is never cleared, so a single failed attempt marks the owner as failed for
/// good.
/// </summary>
public record FailOnce {
    public readonly LazyTask Lazy = new();
    public bool Result;

    public Task Launch(IContext o, Func<Task> cb) {
        return Lazy.Launch(o, async () => {
            try {
                await cb();
            } catch {
                Fail();
                // The rethrow lets LazyTask report the error after the failure has been recorded.
                throw;
            }
        });
    }

    public bool Failed() {
        lock (this)
            return Result;
    }

    public void Fail() {
        lock (this)
            Result = true;
    }
}

public record Playitem(ApiPlaylistReplyItem Got) {
    public readonly FailOnce Fetching = new();
    public bool Used;
    public FileInfo? FileInfo;

    /// <summary>
    /// Chances are,
    /// this call always happen without awaiting-or within threaded.
    /// Let's keep this method simple and let the caller to take care of the multithreading.
    /// </summary>
    public FileInfo? Reset(FileInfo? a) {
        // The old value is returned so the caller can deal with the file it replaced.
        lock (this) {
            var stale = FileInfo;
            FileInfo = a;
            return stale;
        }
    }

    public FileInfo? Fetch(IContext o) {
        lock (this) {
            // On the first call this starts a download that is not awaited and returns null. Calls
            // made while the download is pending reuse the same LazyTask, and the callback's Reset
            // takes this lock later to store the result.
            if (FileInfo == null) Fetching.Launch(o, async () => {
                var filename = Path.GetFileName(Got.filePath);
                var uri = new Uri(Got.filePath);
                var c = o.Cfg<Advertise.IProvider.quaroMex>();
                // When no configuration is found, a default-constructed value supplies TimeToLive.
                var v = c.Find(o) ?? new();

                var media = o.Service<IRepo.Media>();
                var x = new IRepo.Media.Transfer(filename, uri) {
                    ContentSize = Convert.ToUInt64(Got.fileSize),
                    TimeToLive = v.TimeToLive,
                    GroupName = "quaroMex",
                    CheckSum = stream => {
                        using MD5 md5 = MD5.Create();
                        // The download is accepted only when the lowercase hex MD5 of the stream
                        // equals the md5 from the reply, compared without regard to case.
                        return Format.HEX(md5.ComputeHash(stream)).ToLower() == Got.md5.ToLower();
                    }
                };
                var file = media.Find(x);
                var info = await file.Fetch(o);
                file.End(v.TimeToLive);
                Reset(info);
            });
            return FileInfo;
        }
    }

    /// <summary>
    /// If we're playing the music, this call returns null.
    /// And you might want to wait and play something else before.
    /// </summary>
    /// <param name="o"></param>
    /// <returns>
    /// Either cached result or a new fetch session.
    /// 'null' if local is unavailable or everything's corrupted.
    /// </returns>
    public FileInfo? Play(IContext o) {
        // With no file cached, the first Play starts the fetch and returns null. After the
        // download finishes, the next Play returns the file and sets Used, and later calls return
        // null. A failed fetch returns null from then on.
        lock (this) {
            if (Corrupted()) return null;
            if (FileInfo == null) return Fetch(o);
            if (Used) return null;
            Used = true;
            return FileInfo;
        }
    }

    public bool Corrupted() {
        return Fetching.Failed();
    }
}

/// <summary>
/// Files are named "{ms}-{index:D8}", so name order is reply order; for example, with now=1000 and
/// idx=3 the name is "1000-00000003". The zero padding keeps index 10 after index 9.
/// </summary>
public record Playlist(DirectoryInfo Home) {
    public Playitem? Current;

    static string? Text(FileInfo? info) {
        if (info is { Exists: true }) return File.ReadAllText(info.FullName);
        return null;
    }

    static Playitem? Read(FileInfo? info) {
        var text = Text(info);
        var data = text == null ? null : JSON.Into<Playitem>(text, JSON.TEXT);
        // An unreadable file is deleted so that First moves on to the next file, but this call
        // still returns null.
        if (data == null && info != null) info.Delete();
        return data;
    }

    static FileInfo? First(DirectoryInfo dir) {
        dir.Refresh();
        if (!dir.Exists) return null;
        return dir.EnumerateFiles().OrderBy(info => info.Name).FirstOrDefault();
    }

    static void Clear(DirectoryInfo dir) {
        if (!dir.Exists) return;
        dir.Delete(true);
        dir.Refresh();
    }

    /// <summary>
    /// Retrieve, but not to eliminate the first entry.
    /// </summary>
    /// <param name="find"></param>
    public bool Peek([MaybeNullWhen(false)] out Playitem find) {
        lock (this) {
            find = Peek();
            return find != null;
        }
    }

    /// <summary>
    /// The item read from disk is cached in Current until Pop clears it.
    /// </summary>
    public Playitem? Peek() {
        lock (this)
            return Current ?? (Current = Read(First(Home)));
    }

    /// <summary>
    /// Obtain the first and eliminate the entry.
    /// Meaning to say, consider it played.
    /// </summary>
    public Playitem? Pop() {
        // Pop deletes the first file on disk whether or not Peek loaded it, and it returns the
        // cached Current, which is null if nothing was peeked.
        lock (this) {
            var item = First(Home);
            var x = Current;
            Current = null;
            if (item == null) return x;
            item.Delete();
            return x;
        }
    }

    public void Clear() {
        lock (this)
            Clear(Home);
    }

    /// <summary>
    /// Apply replaces the whole playlist. The deferred Select runs inside the lock, so every item
    /// shares one timestamp. Clear deletes the directory, which is why it is created again before
    /// writing.
    /// </summary>
    public void Apply(ApiPlaylistReply got) {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        IEnumerable<ReadFrom> items = got.List.Select((json, idx) => {
            var raw = new Playitem(json);
            var text = JSON.Into(raw, JSON.TEXT);
            return new ReadFrom($"{now}-{idx:D8}", text);
        });
        lock (this) {
            Clear();
            if (!Home.Exists) {
                Home.Create();
                Home.Refresh();
            }
            foreach (var (path, text) in items)
                File.WriteAllText(Path.Combine(Home.FullName, path), text);
        }
    }
}

public record Playable(Playlist Playlist, Playitem Playitem) {
    public FileInfo? Fetch(IContext o) {
        lock (this)
            return Playitem.Fetch(o);
    }

    public FileInfo? Play(IContext o) {
        lock (this) {
            var info = Playitem.Play(o);
            // A returned file means the item is consumed, so the list pops it and prefetches the
            // next item. A corrupted item is popped to skip it. If the item is still downloading
            // or was already used, the playlist is left unchanged.
            if (info != null) {
                Playlist.Pop();
                Playlist.Peek()?.Fetch(o);
            } else if (Playitem.Corrupted()) {
                Playlist.Pop();
            }

            return info;
        }
    }
}
