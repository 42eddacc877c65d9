/*
 * Tracks one live job per task_type_id and carries each job through its life. Events wired in
 * TaskComponent.Setup send received jobs into Invoke, report expired and cancelled jobs, resume
 * saved jobs when a device first comes online, and fail every held job when it terminates. Invoke
 * uses the job id to decide whether an incoming job replaces the held one. Update then saves the
 * job to the config for its kind and reports its progress through IBackend4. A job stays open
 * while its status is Progress and is closed once a report of any other status is sent; closing
 * saves it again and completes its Completion.
 */
using RallaVia.Helpers;
using RallaVia.ModelsPartial;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace RallaVia
{
    [Obsolete("use v4")]
    internal class BackendV2 : IBackend, IComponent
    {
        public readonly TaskComponent TaskService = new();
        public class TaskComponent : IComponent
        {
            /// <summary>
            /// Keyed by task_type_id, so it holds at most one job of each kind; every access takes
            /// the lock on this component.
            /// </summary>
            public readonly Dictionary<int, IBackend.Job> Dict = new();

            public bool Get(int type, [MaybeNullWhen(false)] out IBackend.Job job)
            {
                lock (this) return Dict.TryGetValue(type, out job);
            }
            /// <summary>
            /// Replaces any job of the same task_type_id and returns true only when one was already
            /// there, giving it back in prev.
            /// </summary>
            public bool Set(IBackend.Job job, [MaybeNullWhen(false)] out IBackend.Job prev)
            {
                lock (this)
                {
                    Dict.TryGetValue(job.task_type_id, out prev);
                    // Removing first keeps Add from throwing when a job of this kind is already
                    // held.
                    Dict.Remove(job.task_type_id);
                    Dict.Add(job.task_type_id, job);
                    return prev != null;
                }
            }
            public IBackend.Job? Get(int type)
            {
                lock (this) return Dict.TryGetValue(type, out var job) ? job : null;
            }
            /// <summary>
            /// Does the same replacement as the other Set and returns the replaced job or null;
            /// Invoke uses it to put the previous job back.
            /// </summary>
            public IBackend.Job? Set(IBackend.Job job)
            {
                lock (this)
                {
                    Dict.TryGetValue(job.task_type_id, out var prev);
                    Dict.Remove(job.task_type_id);
                    Dict.Add(job.task_type_id, job);
                    return prev;
                }
            }

            public void Setup(IExpress app)
            {
                // Registered with Once, so only the first DeviceOnlined resumes saved jobs.
                app.Once<DeviceOnlined>(async (_, e) =>
                {
                    var o = app.Context(e);
                    await o.Service<IBackend>().Resume(o);
                });
                app.On<DeviceTerminated>(async (_, e) =>
                {
                    var o = app.Context(e);
                    // Deletes the saved config of each of the three job kinds.
                    await o.Drop<IBackend.JobOTA>();
                    await o.Drop<IBackend.JobSchedule>();
                    await o.Drop<IBackend.JobDispatch>();
                });
                app.On<DeviceTerminated>(async (_, e) =>
                {
                    var o = app.Context(e);
                    var backend = o.Service<IBackend>();
                    // Every job still held is taken from the table at once, under the lock of Get
                    // and Set, and reported as failed.
                    IBackend.Job[] jobs;
                    lock (this)
                    {
                        jobs = Dict.Values.ToArray();
                        Dict.Clear();
                    }
                    foreach (var j in jobs)
                    {
                        j.Fail("device terminated");
                        await backend.Report(o, j);
                    }
                });
                app.On<TaskReceived>(async (_, e) =>
                {
                    var o = app.Context(e);
                    // Invoke does not return until the job completes, so this handler stays
                    // pending for the whole job.
                    await o.Service<IBackend>().Invoke(o, e.Data.Job);
                });
                app.On<TaskExpired>(async (_, e) =>
                {
                    var o = app.Context(e);
                    await o.Service<IBackend>().Report(o, e.Data.Job);
                });
                app.On<TaskCancelled>(async (_, e) =>
                {
                    var o = app.Context(e);
                    await o.Service<IBackend>().Report(o, e.Data.Job);
                });
            }
        }

        public void Setup(IExpress app)
        {
            app.Service(TaskService);
        }
        public async Task Invoke(IContext o, IBackend.Job job)
        {
            // Set stores the incoming job first and hands back the one it replaced of the same
            // task_type_id, so the id comparison below is always against the previous job of that
            // kind. An older or the same id puts the previous job back and ends the incoming one.
            if (TaskService.Set(job, out var prev))
            {
                // Example: a job with id 5 is held and one with id 4 arrives; since 4 < 5, job 5
                // goes back into the table and job 4 is failed and cancelled.
                if (job.id < prev.id)
                {
                    TaskService.Set(prev);
                    job.Fail("task is expired"); job.Completion.TrySetCanceled();
                    o.Emit(new TaskExpired(job));
                    return;
                }
                else if (job.id == prev.id)
                {
                    TaskService.Set(prev);
                    job.Fail("task is existed"); job.Completion.TrySetCanceled();
                    o.Emit(new TaskExisted(job));
                    return;
                }
                else if (job.id > prev.id)
                {
                    // The replaced job's Completion is cancelled, so the earlier Invoke still
                    // awaiting it ends with a cancellation exception; Update then saves and
                    // reports that job.
                    prev.Fail("task is cancelled due to new task incoming"); prev.Completion.TrySetCanceled();
                    await Update(o, prev);
                }
            }
            await Update(o, job);
            o.Emit(new TaskLaunched(job));
            // Returns once Update<V> sets the Completion, and throws if the Completion is
            // cancelled or the context's cancellation fires.
            await job.Completion.Task.WaitAsync(o.Cancellation());
        }

        public async Task<bool> Report(IContext o, IBackend4.ApiV3EdgeDevTaskQuery query)
        {
            // A cancelled fetch is dropped silently. Any other failure is emitted as an event and
            // not thrown to the caller. Either way the caller learns that the report was not sent.
            try
            {
                await o.Service<IBackend4>().Fetch(o, query);
                return true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                o.Emit(e);
            }
            return false;
        }
        public async Task Report(IContext o, IBackend.Job job)
        {
            // A closed job has already sent its final status, so that status is never sent twice.
            if (job.Progress.Closed) return;
            var sent = await Report(o, new()
            {
                downloaded_count = job.Progress.Done,
                total_count = job.Progress.Total,
                note = job.Progress.Error ?? job.Progress.Message,
                status_id = (int)job.Progress.Type,
                task_id = job.id
            });
            // A report that did not reach the server leaves the job open, so it is saved unclosed
            // and reported again on resume.
            if (!sent) return;
            // Example: a Progress report of 3 of 10 leaves the job open for later updates, while
            // any other status closes it after a successful send.
            if (job.Progress.Type != IBackend.Message.Progress)
                job.Progress.Closed = true;
            o.Emit(new TaskReported(job));
        }
        public async Task Config<V>(IContext o, IBackend.Job job) where V : IBackend.Job
        {
            // The job is saved under the config of V, the kind that Update picks from
            // task_type_id, so each kind keeps one saved job.
            await o.Config<V>().Save(o, JSONv1.Serialize((object)job, new JsonSerializerOptions()));
        }
        public async Task Update<V>(IContext o, IBackend.Job job) where V : IBackend.Job
        {
            // Report may close the job, so the second check can also pass in the same call: a
            // final status is saved once while open and again once closed.
            if (!job.Progress.Closed)
            {
                await Config<V>(o, job);
                await Report(o, job);
            }
            if (job.Progress.Closed)
            {
                await Config<V>(o, job);
                // TrySetResult has no effect if the Completion was already cancelled, as it is for
                // a replaced or rejected job.
                job.Completion?.TrySetResult();
            }
        }
        public async Task Update(IContext o, IBackend.Job job)
        {
            // Ids 3, 1 and 2 pick the JobOTA, JobDispatch and JobSchedule configs; a job with any
            // other task_type_id is neither saved nor reported.
            if (job.task_type_id == 3)
            {
                await Update<IBackend.JobOTA>(o, job);
            }
            else if (job.task_type_id == 1)
            {
                await Update<IBackend.JobDispatch>(o, job);
            }
            else if (job.task_type_id == 2)
            {
                await Update<IBackend.JobSchedule>(o, job);
            }
        }
        public async Task Resume(IContext o, IConfig<CurrentStatus> conf)
        {
            var json = await conf.Find(o);
            if (json is null) return;
            // Each listed job goes through the same Update path as a live job; the list is then
            // cleared and saved so these jobs are not resumed again.
            var tasks = json.Job.Values;
            foreach (var v in tasks)
                await Update(o, v);
            if (json.Job.Count > 0)
            {
                json.Job.Clear();
                await conf.Save(o);
            }
        }
        public async Task Resume<V>(IContext o) where V : IBackend.Job
        {
            var job = await o.Find<V>();
            if (job is not null) await Resume(o, job);
        }
        public async Task Resume(IContext o, IBackend.Job job)
        {
            // A job saved while still in Progress is reopened and run again through Invoke, which
            // is not awaited: it ends only with the job, and the other kinds resume meanwhile. A
            // finished job that was never reported is only reported.
            if (job.Progress.Type == IBackend.Message.Progress)
            {
                // Invoke's Update skips saving and reporting a closed job, so Closed is cleared
                // first.
                job.Progress.Closed = false;
                // Because no caller awaits this call, any fault is emitted as an event instead.
                _ = Invoke(o, job).ContinueWith(t => o.Emit(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (!job.Progress.Closed)
            {
                await Report(o, job);
            }
        }
        public async Task Resume(IContext o)
        {
            // The CurrentStatus list is resumed first, then the saved job of each kind in turn.
            await Resume(o, o.Config<CurrentStatus>());
            await Resume<IBackend.JobOTA>(o);
            await Resume<IBackend.JobSchedule>(o);
            await Resume<IBackend.JobDispatch>(o);
        }
        public bool Running<V>() where V : IBackend.Job
        {
            return
                typeof(V) == typeof(IBackend.JobOTA) ? Running(3) :
                typeof(V) == typeof(IBackend.JobDispatch) ? Running(1) :
                typeof(V) == typeof(IBackend.JobSchedule) ? Running(2) :
                false;
        }
        /// <summary>
        /// True only while a job of this kind is held and its Completion has not finished; an
        /// absent, completed or cancelled job counts as not running.
        /// </summary>
        public bool Running(int type)
        {
            var job = TaskService.Get(type);
            if (job is null) return false;
            return !job.Completion.Task.IsCompleted;
        }
    }
}
