using System.Diagnostics.CodeAnalysis;

namespace RallaVia.Playstats;

/// <summary>Available exporters.</summary>
internal interface IExporter {

  void Disable(IContext o);

  /// <summary>Enables the exporter.</summary>
  void Enable(IContext o);

  /// <summary>Represents a single job object.</summary>
  record Job {
    /// <summary>First instant of the job, i.e. inclusive.</summary>
    public DateTimeOffset Begin { get; init; } = DateTimeOffset.MinValue;

    /// <summary>Last instant of the job, i.e. inclusive.</summary>
    public DateTimeOffset End { get; init; } = DateTimeOffset.MinValue;
  }

  /// <summary>The stored export state (config "PlaystatsExport"): the last exported job.</summary>
  record JobModel {
    public Job Last { get; init; } = new();
  }

  /// <summary>Represents the queue of exporting jobs.</summary>
  record JobQueue {
    static readonly string JobName = "PlaystatsExport";

    static DirectoryInfo Directory(IContext o) {
      return o.Home(IExpress.VAR).CreateSubdirectory(JobName);
    }

    /// <summary>Clears off all the jobs in the queue.</summary>
    public void Clear(IContext o) {
      lock (this) {
        Directory(o).Delete(recursive:true);
      }
    }

    /// <summary>Puts a new job in the queue.</summary>
    public void Push(IContext o, Job job) {
      lock (this) {
        var dir = Directory(o);
        // The file name is the begin time in Unix milliseconds, so ordering names gives begin
        // order only while every name has the same digit count.
        var fn = job.Begin.ToUnixTimeMilliseconds().ToString();
        var js = Format.Serialize2(job, JSON.Format);
        File.WriteAllText(Path.Join(dir.FullName, fn), js);

        // Completes the waiter created by Wait, then drops it so the next Wait gets a fresh,
        // uncompleted source.
        Got?.TrySetResult();
        Got = null;
      }
    }

    /// <summary>Number of jobs still in the queue.</summary>
    public uint Size(IContext o) {
      lock (this) {
        var n = Directory(o).EnumerateFiles().Count();
        return n < 0 ? 0 : (uint)n;
      }
    }

    TaskCompletionSource? Got;

    /// <summary>Waits for a effective push.</summary>
    public Task Wait(IContext o) {
      lock (this) {
        // All callers that wait before the next push share one source and are released together.
        Got ??= new TaskCompletionSource();
        return Got.Task.WaitAsync(o.Cancellation());
      }
    }

    public bool Peek(IContext o, [MaybeNullWhen(false)] out FileInfo info) {
      lock (this) {
        var files = Directory(o).EnumerateFiles();
        var sorted = files.OrderBy(e => e.Name);
        info = sorted.FirstOrDefault();
        return info != null;
      }
    }

    /// <summary>
    /// Reads the oldest job by file name; a file that deserializes to null is deleted here, so
    /// callers never see it and the next call moves on to the following file.
    /// </summary>
    public bool Peek(IContext o, [MaybeNullWhen(false)] out Job job) {
      lock (this) {
        if (!Peek(o, out FileInfo? info)) {
          job = null;
          return false;  // EOF
        }
        var text = File.ReadAllText(info.FullName);
        job = Format.Deserialize2<Job>(text, JSON.Format);
        if (job == null)
          info.Delete();  // deadletter
        return job != null;  // different from `true`
      }
    }

    /// <summary>Removes the first job from the front of the queue.</summary>
    public bool Pop(IContext o) {
      lock (this) {
        // Pop removes whatever file sorts first, even one that Peek for a Job would have dropped.
        if (Peek(o, out FileInfo? info) && info != null)
          info.Delete();
        return info != null;
      }
    }
  }

  record JobKeeper {

    static IConfig4<JobModel> Open(IContext o) {
      const string File = "PlaystatsExport";
      return o.Service<IConfig4>().JSON<JobModel>(File);
    }

    /// <summary>Next job or null if none are there yet.</summary>
    public bool Find(IContext o, [MaybeNullWhen(false)] out Job job) {
      lock (this) {
        job = Find(o);
        return job != null;
      }
    }

    public Job? Find(IContext o) {
      lock (this) {
        var value = Open(o).Find(o);
        var today = DateTimeOffset.Now.Date;  // today's first instant
        // With nothing saved, the job is yesterday: from its first instant to one millisecond
        // before today's first instant.
        if (value == null) {
          var begin = today.Date.AddDays(-1);
          return new() { Begin = begin, End = begin.AddDays(1).AddMilliseconds(-1) };
        }
        else if (value.Last.Begin.AddDays(1) < today) {
          var begin = value.Last.Begin.Date.AddDays(1);
          return new() { Begin = begin, End = begin.AddDays(1).AddMilliseconds(-1) };
        }
        return null;
      }
    }

    /// <summary>Remembers the last exported day.</summary>
    public Job? Save(IContext o, Job next) {
      lock (this) {
        var model = new JobModel { Last = next };
        var saved = Open(o).Save(o, model);
        return saved?.Last;
      }
    }

    public Task Wait(IContext o) {
      lock (this) {
        var time = o.Service<IConfig4<IBackend4.ApiV3EdgeDevAttribute>>().Find(o)?.playstats_upload_time;
        // Without a configured upload time, the wait ends one minute past midnight.
        var span = (time != null ? Format.Timeval(time) : default(TimeSpan?)) ?? TimeSpan.FromMinutes(1);
        var now = DateTimeOffset.Now;
        var morn = now.Date.AddDays(1);  // tomorrow's first instant
        // For example, at 22:00 with an upload time of 02:30, the wait is 4.5 hours.
        var wait = morn.Add(span) - now;  // from now until the upload time
        o.Emit(new PlaystatsWaiting(wait, "next time to export"));
        return o.Wait(wait);
      }
    }

    /// <summary>Gets the next export job, waiting if none are there yet.</summary>
    public async Task<Job> Next(IContext o) {
      if (Find(o, out var job))
        return job;
      await Wait(o);
      // After waiting it searches again, so a day that is still not due leads to another wait.
      return await Next(o);
    }
  }
}
