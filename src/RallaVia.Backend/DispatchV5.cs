/*
 * Tracks one current device task per task kind that arrives over MQTT, keeps its progress saved,
 * hands it to the registered handlers and reports progress and completion to the backend. Invoke
 * maps task_type_id 1 and 2 to the JobDispatch record and 3 to JobOTA. Each Record holds the task
 * and its Status in Value under lock(this), saves it through Config5 under its Name and posts each
 * change with IBackend4.Fetch. A task with a newer id replaces an unfinished older one, which is
 * then failed as superseded. Setup wires the events: the first DeviceOnlined restores saved tasks,
 * DeviceTerminated fails open ones, and each non-broadcast devtask message goes to Invoke.
 */
using static RallaVia.IBackend4;

namespace RallaVia.Backend;

record DispatchV5 : IComponent, Dispatch.IControl
{
    #region private

    /// <summary>
    /// Progress of one task as reported to the backend, with Type sent as status_id. Records
    /// compare by value, so callers spot a no-op update with ==.
    /// </summary>
    record Status
    {
        public enum Code
        {
            Unknown = 0,
            Done    = 1000,
            Fail    = 1001,
            Processing = 1005,
            Rebooting  = 1012,
        };

        /// <summary>
        /// JSON text of the reason and code once a failure is recorded. Fini reports Code.Fail
        /// whenever it is non-empty, and it takes the place of Note in the sent note.
        /// </summary>
        public string Fail { get; init; } = null;
        public string Note { get; init; } = null;

        public ulong Total { get; init; } = 0;

        public ulong Done { get; init; } = 0;

        /// <summary>
        /// Set only by Fini; once it is true, Send, Fail and Fini leave the state alone.
        /// </summary>
        public bool Ended { get; init; } = false;
        public Code Type  { get; init; } = Code.Unknown;
    }

    /// <summary>
    /// The saved form of a task: it copies task_type_id, url and id from the received task and adds
    /// its progress.
    /// </summary>
    record Result : ApiV3MQTTDevTask
    {
        public Status Progress { get; init; } = new();

        public Result() : base()
        {
        }

        public Result(ApiV3MQTTDevTask a) : this()
        {
            task_type_id = a.task_type_id;
            url          = a.url;
            id           = a.id;
        }
    }

    record Record : Dispatch.IRecord
    {
        public event Dispatch.IControl.Callback<Task> Callback;
        public ApiV3MQTTDevTask Job
        {
            get
            {
                return Value;
            }
        }

        public ulong Step
        {
            get
            {
                return State.Done;
            }
        }

        Status State
        {
            get
            {
                return Value.Progress;
            }
        }

        /// <summary>
        /// Starts as an empty Result with id 0, which the methods treat as no task. It is replaced
        /// under lock(this).
        /// </summary>
        Result Value;

        /// <summary>
        /// Progress only grows: Total and Done keep the larger of the old and new values, and done
        /// above total is clamped first. Example: with Done 3 and Total 10, Send(5, 4) becomes
        /// Send(4, 4), giving Done 4, Total 10 and Type Processing. An unchanged or ended state is
        /// neither saved nor sent; otherwise it is saved now and posted afterwards through o.Then.
        /// </summary>
        public Task Send(IContext o, ulong done, ulong total)
        {
            Status next = null;
            if (done > total)
            {
                return Send(o, total, total);
            }
            lock (this)
            {
                next = State with
                {
                    Total = total > State.Total ? total : State.Total,
                    Done = done > State.Done ? done : State.Done,
                    Type = total > 0 ? Status.Code.Processing : State.Type,
                };
                if (next == State)
                {
                    return Task.CompletedTask;
                }
                if (next.Ended)
                {
                    return Task.CompletedTask;
                }
                Save(o, next);
                return o.Then(() =>
                {
                    return Send(o, next);
                });
            }
        }

        /// <summary>
        /// Keeps the last known total, so a caller can step Done without repeating the total.
        /// </summary>
        public Task Send(IContext o, ulong done)
        {
            lock (this)
            {
                return Send(o, done, State.Total);
            }
        }

        /// <summary>
        /// Posts the given status to the backend for the current job id; a recorded failure
        /// replaces Note as the text.
        /// </summary>
        public Task Send(IContext o, Status a)
        {
            lock (this)
            {
                return o.Get<IBackend4>().Fetch(o, new ApiV3EdgeDevTaskQuery
                {
                    downloaded_count = a.Done,
                    total_count = a.Total,
                    note = a.Fail ?? a.Note,
                    status_id = (int)a.Type,
                    task_id = Job.id,
                });
            }
        }

        public string Name { get; init; }

        public Record(string Name)
        {
            this.Name = Name;
            Value = new();
        }

        /// <summary>
        /// Adds up to one second of jitter to each retry pause.
        /// </summary>
        static Task Wait(IContext o, TimeSpan delay)
        {
            return o.Wait(delay.Jitter(TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// Runs cb until it succeeds or the context is cancelled, awaiting or after each failure
        /// before the next try. Any other exception is wrapped as status 500. If or throws, the
        /// loop and the returned task end with that error.
        /// </summary>
        static Task Last(IContext o, Func<Task> cb, Func<OperationFailed, Task> or)
        {
            return o.Then(async () =>
            {
                while (!o.Cancelled())
                {
                    try
                    {
                        await cb();
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (OperationFailed e)
                    {
                        await or(e);
                    }
                    catch (Exception e)
                    {
                        await or(new OperationFailed(o, 500, "OperationFailed", e));
                    }
                }
            });
        }

        /// <summary>
        /// The final report marks the state ended, sets Done to Total and sets Type to Fail or Done
        /// depending on whether a failure text exists. The state is saved only after the send
        /// succeeds, so a task whose final report never got through is still unfinished when
        /// reloaded. Client errors (4xx) stop the retries; other failures wait the failure's
        /// Retrydelay or 60 s, each with jitter, and try again.
        /// </summary>
        public Task Fini(IContext o)
        {
            lock (this)
            {
                if (Job.id == 0)
                {
                    return Task.CompletedTask;
                }
                if (State.Ended)
                {
                    return Task.CompletedTask;
                }
                var next = State with
                {
                    Ended = true,
                    Done = State.Total,
                    Type = !string.IsNullOrEmpty(State.Fail) ? Status.Code.Fail : Status.Code.Done,
                };
                if (next == State)
                {
                    return Task.CompletedTask;
                }
                return Last(o, async () =>
                {
                    await Send(o, next);
                    Save(o, next);
                },
                e =>
                {
                    if (e.Status is >= 400 and < 500)
                    {
                        throw e;
                    }
                    var retryDelay = (e.Retrydelay ?? TimeSpan.FromSeconds(60)).Jitter(TimeSpan.FromSeconds(10));
                    o.Emit(e);
                    o.Emit(new DispatchRetrying(retryDelay));
                    return Wait(o, retryDelay);
                });
            }
        }

        /// <summary>
        /// The failure's status becomes the reported code, and its Detail becomes the reason, or
        /// its message when Detail is null.
        /// </summary>
        public Task Fail(IContext o, OperationFailed e)
        {
            return Fail(o, (Dispatch.Code)e.Status, e.Detail ?? e.Message);
        }

        /// <summary>
        /// Records the failure once and then finishes the task. With no job, an ended job or the
        /// same failure text already stored, nothing is sent and Fini is not called.
        /// </summary>
        public Task Fail(IContext o, Dispatch.Code e, string reason)
        {
            lock (this)
            {
                if (Job.id == 0)
                {
                    return Task.CompletedTask;
                }
                if (State.Ended)
                {
                    return Task.CompletedTask;
                }
                var next = State with
                {
                    Fail = (new { reason, code = e }).Into(JSON.TEXT),
                };
                if (next == State)
                {
                    return Task.CompletedTask;
                }
                Save(o, next);
                return Fini(o);
            }
        }

        /// <summary>
        /// Raises the handler callback later through o.Then; with no handler attached it completes
        /// at once.
        /// </summary>
        public Task Emit(IContext o)
        {
            return o.Then(() =>
            {
                return Callback?.Invoke(o, this) ?? Task.CompletedTask;
            });
        }

        /// <summary>
        /// Replaces the progress, saves the whole Result under Name and announces the new status.
        /// </summary>
        public void Save(IContext o, Status a)
        {
            lock (this)
            {
                Value = Value with
                {
                    Progress = a,
                };
                o.Get<Config5.IControl>().JSON<Result>(Name).Save(o, Value);
                o.Emit(new DispatchUpdated(a));
            }
        }

        /// <summary>
        /// Restores a saved task only when its id is above 0. A restored task that has not ended is
        /// announced and handed to the handlers again, outside the lock.
        /// </summary>
        public Task Load(IContext o, Config5.IControl conf)
        {
            lock (this)
            {
                var curr = conf.JSON<Result>(Name).Find(o);
                if (curr != null && curr.id > 0)
                {
                    Value = curr;
                }
                curr = Value;
                if (curr.Progress.Ended)
                {
                    return Task.CompletedTask;
                }
                if (curr.id == 0)
                {
                    return Task.CompletedTask;
                }
                o.Emit(new DispatchLoaded(curr.id));
            }
            return Emit(o);
        }

        /// <summary>
        /// Ids order the tasks: an older id is ignored, and the same id resends the final status if
        /// the task has ended and is otherwise ignored. A newer id replaces the current task.
        /// </summary>
        public Task Load(IContext o, ApiV3MQTTDevTask a)
        {
            if (Job.id > a.id)
            {
                return Task.CompletedTask;
            }
            if (Job.id == a.id)
            {
                var curr = State;
                if (curr.Ended)
                {
                    return o.Then(() =>
                    {
                        return Send(o, curr);
                    });
                }
                o.Emit(new DispatchNotified(a, "already running, ignore this notify"));
                return Task.CompletedTask;
            }
            lock (this)
            {
                var cb = Task.CompletedTask;
                var prev = Value;
                Value = new(a);
                // Announces the new task as started, at 0 of 1. The previous unfinished task is
                // then reported failed as superseded through a temporary record saved under Name
                // plus .bak. The handlers run last, even if an earlier step failed.
                cb = cb.ContinueWith(_ =>
                {
                    return Send(o, 0, 1);
                }).Unwrap();
                if (!prev.Progress.Ended && prev.id > 0)
                {
                    cb = cb.ContinueWith(t =>
                    {
                        // A failed report is reported as an error; the next step still runs.
                        if (t.Exception is { } x) o.Emit(x.GetBaseException());
                        return new Record(Name + ".bak") { Value = prev }.Fail(o, Dispatch.Code.ExceptionCaught, "superseded");
                    }).Unwrap();
                }
                return cb.ContinueWith(t =>
                {
                    if (t.Exception is { } x) o.Emit(x.GetBaseException());
                    return Emit(o);
                }).Unwrap();
            }
        }

        public void Deconstruct(out string Name)
        {
            Name = this.Name;
        }
    }

    // Records

    Record JobDispatch = new(nameof(JobDispatch));
    Record JobOTA = new(nameof(JobOTA));

    #endregion

    /// <summary>
    /// Unknown task types throw NotSupported with status 501 and the task as the reason.
    /// </summary>
    public Task Invoke(IContext o, ApiV3MQTTDevTask a)
    {
        var job = a.task_type_id switch
        {
            1 => JobDispatch,
            2 => JobDispatch,
            3 => JobOTA,
            _ => throw new NotSupported(o, 501)
            {
                Detail = "unknown type",
                Reason = a,
            },
        };
        return job.Load(o, a);
    }

    /// <summary>
    /// Each call adds one more handler to the record. A handler's failure is reported as the task's
    /// failure, while a cancellation is left silent and the task stays open.
    /// </summary>
    public void Handle(Dispatch.Type e, Dispatch.IControl.Callback<Task> cb)
    {
        var job = e switch
        {
            Dispatch.Type.DirectoryDownload => JobDispatch,
            Dispatch.Type.FileDownload => JobDispatch,
            Dispatch.Type.OTA => JobOTA, // 3
            _ => throw new ArgumentOutOfRangeException(nameof(e)),
        };
        job.Callback += async (o, a) =>
        {
            try
            {
                await cb(o, a);
            }
            catch (OperationCanceledException)
            {
                // pass
            }
            catch (OperationFailed ox)
            {
                o.Emit(ox);
                await a.Fail(o, ox);
            }
            catch (Exception ex)
            {
                o.Emit(ex);
                await a.Fail(o, Dispatch.Code.ExceptionCaught, "exception");
            }
        };
    }

    /// <summary>
    /// Adapts a synchronous handler, which still gets the same failure reporting.
    /// </summary>
    public void Handle(Dispatch.Type e, Dispatch.IControl.Callback cb)
    {
        Handle(e, (o, x) =>
        {
            cb(o, x);
            return Task.CompletedTask;
        });
    }

    public void Setup(IExpress app)
    {
        // Runs only on the first online event and restores JobDispatch, then JobOTA, from the
        // saved config.
        app.Once<DeviceOnlined>(async (_, e) =>
        {
            var o = app.Context(e);
            var conf = o.Get<Config5.IControl>();
            await JobDispatch.Load(o, conf);
            await JobOTA.Load(o, conf);
        });
        // Closes any open task as failed; records with no job, or whose job has already ended, are
        // left as they are.
        app.On<DeviceTerminated>(async (_, e) =>
        {
            var o = app.Context(e);
            var conf = o.Get<Config5.IControl>();
            await JobDispatch.Fail(o, Dispatch.Code.ExceptionCaught, "terminated");
            await JobOTA.Fail(o, Dispatch.Code.ExceptionCaught, "terminated");
        });
        app.On<MQTTReceived>(async (_, e) =>
        {
            if (e.Data.Got.devtask != null)
            {
                // Broadcast devtasks are skipped, so only messages aimed at this device start a
                // task.
                if (e.Data.Broadcast ?? false)
                {
                    return;
                }
                var o = app.Context(e);
                await Invoke(o, e.Data.Got.devtask);
            }
        });
    }
}
