/*
 * Runs the callbacks registered for a command name, in order, on a background task. Concurrent
 * invocations of the same name share one pending task until Finish emits CommandExecuted and
 * completes it.
 */
namespace RallaVia.Command;

record Cmd {
public record Queue {
  readonly Dictionary<string, List<ICommand.Callback<Task>>> Dict = new();

  readonly Dictionary<string, TaskCompletionSource> Jobs = new();

  public void Finish(IContext o, IBackend4.ApiV3MQTTDevCommand cmd) {
    lock (this) {
      o.Emit(new CommandExecuted(cmd.name));
      Jobs.Remove(cmd.name, out var job);
      job?.TrySetResult();
    }
  }

  List<ICommand.Callback<Task>> List(IBackend4.ApiV3MQTTDevCommand cmd) {
    // Unregistered names yield an empty list, so Invoke finishes at once.
    return Dict.TryGetValue(cmd.name, out var list) ? list : new();
  }

  public Task Invoke(IContext o, IBackend4.ApiV3MQTTDevCommand cmd) {
    lock (this) {
      // While a job for this name is pending, callers get its task and the callbacks do not run
      // again.
      if (!Jobs.TryGetValue(cmd.name, out var res)) {
        res = new();
        Jobs.TryAdd(cmd.name, res);
        _ = Task.Run(async () => {
          foreach (var fn in List(cmd)) {
            // Cancellation skips the remaining callbacks, but Finish still runs.
            if (o.Cancelled()) break;
            // Other exceptions are emitted, and the next callback still runs.
            try { await fn(o, cmd); } catch (OperationCanceledException) {} catch (OperationFailed ex) {
              o.Emit(ex);
            } catch (Exception ex) { o.Emit(ex); }
          }
          Finish(o, cmd);
        });
      }
      return res.Task;
    }
  }

  public void Handle(string action, ICommand.Callback<Task> cb) {
    if (Dict.TryGetValue(action, out var list)) list.Add(cb);
    else {
      list = new List<ICommand.Callback<Task>> { cb };
      Dict.Add(action, list);
    }
  }

  public void Handle(string action, ICommand.Callback cb) {
    Handle(action, (o, a) => {
      cb(o, a);
      return Task.CompletedTask;
    });
  }
}
}
