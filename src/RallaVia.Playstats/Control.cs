using RallaVia.Generic;

namespace RallaVia.Playstats;

/// <summary>The play statistics export (service Playstats.IControl).</summary>
internal interface IControl : IExporter {

  /// <summary>Writes the play statistics of the job's window.</summary>
  Task<FileInfo> Export(IContext o, IExporter.Job job);
}

/// <summary>The job keeper over the stored export state the composition reads.</summary>
internal record Cache(Config5.IElement<IExporter.JobModel> Model) : IExporter.JobKeeper;

/// <summary>
/// Exports each past day once: queues the next due day (waiting until the upload time when none
/// is due), then writes every queued day's play records, clipped to the day, to
/// Home(VAR)/Playstats/{day}.json.
/// </summary>
internal record Control(Cache Keeper) : IControl, IComponent {
  readonly IExporter.JobQueue Queue = new();
  IContext? Running;

  public async Task<FileInfo> Export(IContext o, IExporter.Job job) {
    var list = await o.Get<Playlog4.IControl>().Where(job.Begin, job.End).Record(o);
    var rows = new List<object>();
    list.Foreach(o, log => {
      if (log.Duration(job) is TimeSpan span)
        rows.Add(new { log.log_id, log.parent_id, log.prog_id, log.prog_name, log.media_id, log.media_name, start_at = log.start_reason.trigger_at, duration = span.TotalSeconds });
    });
    var dir = o.Home(IExpress.VAR).CreateSubdirectory("Playstats");
    var file = new FileInfo(Path.Join(dir.FullName, $"{job.Begin:yyyy-MM-dd}.json"));
    File.WriteAllText(file.FullName, Format.Serialize2(new { job.Begin, job.End, rows }, JSON.Format));
    o.Emit(new PlaystatsExported(job.Begin, file.FullName));
    return file;
  }

  public void Enable(IContext o) {
    lock (this) {
      Running?.Cancel();
      Running = o = o.Next();
    }
    // A failed export stays first in the queue and is tried again a minute later.
    _ = o.Loop(async () => {
      while (Queue.Peek(o, out IExporter.Job? job)) {
        await Export(o, job);
        Queue.Pop(o);
      }
      var next = await Keeper.Next(o);
      Queue.Push(o, next);
      Keeper.Save(o, next);
    }, async e => {
      o.Emit(e);
      await o.Wait(TimeSpan.FromMinutes(1));
    });
  }

  public void Disable(IContext o) {
    lock (this) {
      Running?.Cancel();
      Running = null;
    }
  }

  public void Setup(IExpress app) {
    app.On<ClientInitializing>((_, e) => Enable(app.Context(e)));
  }
}
