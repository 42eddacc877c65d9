using System.Threading.Tasks;

namespace RallaVia.Repository;

record File(System.IO.DirectoryInfo Home, IRepo.Media.Transfer ItemInfo) : IFile
{
    public readonly System.IO.FileInfo FileInfo = Resolve(Home, ItemInfo);

    /// <summary>
    /// A null GroupName places the file directly under Home.
    /// </summary>
    private static System.IO.FileInfo Resolve(System.IO.DirectoryInfo home, IRepo.Media.Transfer item)
    {
        var root = home.FullName;
        // The trailing separator keeps a sibling folder such as "media2" from passing the prefix
        // check for "media".
        if (!System.IO.Path.EndsInDirectorySeparator(root)) root += System.IO.Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments first, so a name that climbs out of Home fails the
        // check below.
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, item.GroupName ?? string.Empty, item.FileName));
        if (!full.StartsWith(root, System.StringComparison.Ordinal))
            throw new System.UnauthorizedAccessException($"media path is outside of {home.FullName}");
        return new(full);
    }

    public Task<System.IO.FileInfo> Fetch(IContext context, Retryable dl)
    {
        var o = context.Emit(new DownloadStarting(FileInfo.Name));
        var curl = dl.Execute();
        var status = 0;

        curl.DataReceived += (_, text) =>
        {
            // The one bare number curl prints is the HTTP status (-w).
            if (int.TryParse(text, out var code)) status = code;
            // Verbose curl noise lines are dropped; all other output is forwarded as progress.
            if (text.Contains("need more data")) return;
            if (text.Contains("bytes data]")) return;

            o.Emit(new DownloadUpdated(text));
        };

        return Task.Run(async () =>
        {
            // Disposed on every way out: success, range error, failure and cancellation.
            using var process = curl;
            try
            {
                // Cancellation propagates, while other launch errors are only emitted, so the exit
                // code below still decides the outcome.
                await curl.Launch(o.Cancellation());
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                o.Emit(e);
            }
            finally
            {
                // Refresh so later size and checksum checks see the bytes curl wrote.
                FileInfo.Refresh();
                o.Emit(new DownloadCompleted());
            }

            // see: https://everything.curl.dev/cmdline/exitcode
            if (curl.ExitCode == 33)
            {
                // The server refused the resume range, so the partial file is discarded and one
                // retry is spent on a fresh download.
                o.Emit(new DownloadCorrupted("range error, try to download again"));
                Delete(o);
                return await Fetch(context, dl.Retry(o));
            }

            if (curl.ExitCode != 0)
            {
                // 22: the server answered an HTTP error (--fail), which is the failure's status.
                throw new OperationFailed(o, curl.ExitCode == 22 ? status : 500)
                {
                    Detail = $"curl exited with code {curl.ExitCode}",
                    Type = "https://everything.curl.dev/usingcurl/returns",
                    Instance = curl.StartInfo.Arguments,
                };
            }

            // Checksum is verified only after a zero exit code.
            if (Corrupted())
            {
                o.Emit(new DownloadCorrupted("checksum mismatch, try to download again"));
                Delete(o);
                return await Fetch(context, dl.Retry(o));
            }

            // A missing or non-positive TTL leaves no end date.
            if (ItemInfo.TimeToLive is { } ttl && ttl > System.TimeSpan.Zero) End(ttl);

            return FileInfo;
        });
    }

    public Task<System.IO.FileInfo> Fetch(IContext o, System.Uri dl)
    {
        var mgr = o.Service<IRepo.Media>();
        var url = mgr.Url(o, dl);

        // An unknown ContentSize checks for zero bytes.
        if (!mgr.Available(o, ItemInfo.ContentSize ?? 0))
            throw new OperationFailed(o, System.Net.HttpStatusCode.InternalServerError)
            {
                Detail = "not enough space to download media",
            };

        var args = new[]
        {
            //----------
            // flow control
            //----------
            // https://everything.curl.dev/http/resume
            // seems to be the best option when download larger file
            // note: https://stackoverflow.com/questions/29868149/completely-disable-curls-retry-logic
            // so we wish to simple fail and receive a zero for download and continue
            "-C -",
            //----------
            // always create the download path to asset location first
            //----------
            "--create-dirs",
            //----------
            // follow redirect, if necessary
            //----------
            "-L",
            //----------
            // output is to the file ends with file extension
            //----------
            "-o", $"\"{FileInfo.FullName}\"",
            "--retry", $"{429496729u}",
            "--retry-delay", "5", // seconds, for flow control
            //----------
            // flags
            //----------
            "--no-keepalive",
            //----------
            // exception: abort if speed is too slow
            //----------
            "--speed-limit", "1",    // at least 1 byte per second
            "--speed-time", "30",   // allow about 30 seconds seems no response
            //----------
            // output curl informations
            //----------
            "-v",
            //----------
            // an HTTP error fails (exit 22) and writes nothing; the status is printed last
            //----------
            "--fail", "-w", "%{http_code}",
            //----------
            // url is unsafe
            //----------
            $"\"{url}\"",
        };
        // Curl's own --retry covers transient failures; Retryable only counts restarts after range
        // or checksum errors.
        return Fetch(o, new Retryable(args));
    }

    /// <param name="o">logging context</param>
    /// <exception cref="System.Exception">error from downloader</exception>
    public Task<System.IO.FileInfo> Fetch(IContext o)
    {
        // The lock covers only choosing a path; the download task runs after it is released.
        // Monitor is reentrant, so the nested Fetch and Delete calls are fine.
        lock (this)
        {
            if (!FileInfo.Exists)
                return Fetch(o, ItemInfo.RemoteUrl);

            // if target file size is larger than it should be
            if (System.Convert.ToUInt64(FileInfo.Length) > (ItemInfo.ContentSize ?? ulong.MaxValue))
            {
                o.Emit(new DownloadCorrupted("content is large than limit"));
                Delete(o);
                return Fetch(o);    // download again
            }

            // if target file size is smaller than it should be
            if (System.Convert.ToUInt64(FileInfo.Length) < ItemInfo.ContentSize)
            {
                o.Emit(new DownloadResumed("not completed, continue to download"));
                return Fetch(o, ItemInfo.RemoteUrl);
            }

            // check if target file is corrupted
            if (Corrupted())
            {
                o.Emit(new DownloadCorrupted("checksum mismatch"));
                Delete(o);
                return Fetch(o);    // download again
            }

            return System.Threading.Tasks.Task.FromResult(FileInfo);
        }
    }

    public void Delete(IContext o)
    {
        lock (this)
        {
            if (!FileInfo.Exists) return;

            try
            {
                o.Emit(new DownloadDeleting(FileInfo.Name));
                FileInfo.Delete();
                FileInfo.Refresh();
            }
            catch (System.Exception e)
            {
                // Thrown on, so a caller that deletes in order to download again stops here
                // rather than finding the same file again.
                o.Emit(e);
                throw;
            }
        }
    }

    // check if a file has been corrupted
    public bool Corrupted()
    {
        // Without a checksum any existing file counts as intact.
        if (ItemInfo.CheckSum is null) return false;
        using var fs = System.IO.File.OpenRead(FileInfo.FullName);
        return !ItemInfo.CheckSum(fs);
    }

    public void End(System.TimeSpan ttl)
    {
        // Local now plus ttl: a two-hour ttl ends two hours from now.
        End(System.DateTimeOffset.Now.Add(ttl));
    }

    public void End(System.DateTimeOffset at)
    {
        var writer = FileInfo.PropertyWrite();
        // A null property writer means no end date is recorded.
        if (writer is null) return;
        writer.EndDate(at);
    }

    public System.IO.FileInfo Info => FileInfo;
    public ulong Need => ItemInfo.ContentSize ?? 0;
    public ulong Size => FileInfo.Exists ? System.Convert.ToUInt64(FileInfo.Length) : 0;

    public record Retryable(System.Collections.Generic.IEnumerable<string> Cmd)
    {
        /// <summary>
        /// Starting at 1 allows one restart: the first Retry returns 0 and the next throws.
        /// </summary>
        public uint RetryCount { get; init; } = 1;

        public CURL Execute() => new(Cmd);

        /// <exception cref="RallaVia.Repository.OperationFailed">no more retryable</exception>
        public File.Retryable Retry(IContext o) => RetryCount == 0
            ? throw new OperationFailed(o, System.Net.HttpStatusCode.InternalServerError)
            {
                Detail = "no more retryable",
            }
            : this with { RetryCount = RetryCount - 1 };
    }
}
