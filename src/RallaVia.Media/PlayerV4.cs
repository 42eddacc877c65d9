/*
 * Downloads a media program schedule, checks storage for its files, fetches them with progress
 * reports, and then runs a loop that switches the active program at each scheduled time. Dispatch
 * jobs, render, monitor, registration and license events lead to Schedule, Close and Clear. Those
 * three share current, root and the scheduling context under a lock on this instance. The last
 * fetched schedule is saved under the "CurrentProgram" config so Schedule(o) can rebuild it later,
 * and HTTP routes expose it and forward minimize and resume commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace RallaVia.Media;

using ISkd = IProgram.Skd;

internal record PlayerV4 : IComponent, Player.IControl
{
	internal Program.ISchedule?	current;
	internal Program.ISource?	root;
	internal IContext?	scheduling;
	internal IContext?	fetching;

	/// <summary>
	/// Set true on RegistrationFound and false on DeviceTerminated, so MonitorOn schedules nothing
	/// until registration has been found.
	/// </summary>
	private readonly IContext.Atomic<bool> registered = new(false);

	public PlayerV4( ) {  }

	public async Task<Program.ISource> Build( IContext o, Dispatch.IRecord a )
	{
		var p = await Query(o, a, TimeSpan.FromSeconds(60));
		var repo  = o.Get<IRepo.Media>();
		var files = repo.List(o, p);
		// The zero seed makes an empty file list give 0 instead of throwing.
		var need  = files.Aggregate((ulong)0, static (size, file) => size + file.Need);

		// When the full need does not fit, bytes already cached are credited. For example, need
		// 500 and cached 300 checks only 200. Cached above need checks 0, which avoids unsigned
		// underflow.
		if (!repo.Available(o, need))
		{
			var  cached = files.Aggregate((ulong)0, static (size, file) => size + file.Size);

			if (!repo.Available(o, need > cached ? need - cached : 0))
				throw new NotAvailable(o, 409) { Detail = "not enough space to download program", Status = 11104 };
		}

		// The total announced is need + 1, while the loop below reports at most need (e.g.
		// files needing 300 and 200 give a total of 501 and reports of 300, then 500).
		await a.Send(o, 0, need + 1);
		var done = (ulong)0;

		foreach
		(
			var file in files 
		)
		{
			// Checked before each file, so cancellation takes effect between files, not during a
			// fetch.
			if (o.Cancelled())
				throw new OperationCanceledException();

			await file.Fetch(o);
			await a.Send(o, done += file.Need);
		}

		return Build(o, p);
	}
	/// <summary>
	/// Any failure except cancellation or InvalidFormat is emitted, then the call waits a delay
	/// from Format.Jitter(retrydelay, 60s) and calls itself again. There is no attempt limit.
	/// </summary>
	public async Task<ISkd> Query( IContext o, Dispatch.IRecord a, TimeSpan retrydelay )
	{
		try
		{
			return await Query(o, a);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (InvalidFormat)
		{
			 throw;
		}
		catch (Exception x)
		{
			o.Emit(x);

			var d = Format.Jitter(retrydelay, TimeSpan.FromSeconds(60));
			await o.Wait(d);
			
			return await Query(o, a, retrydelay);
		}
	}
	public async Task<ISkd> Query( IContext o, Dispatch.IRecord a )
	{
		using var message = new HttpRequestMessage
		{
			Method		= HttpMethod.Get,
			RequestUri	= new UriBuilder(o.Get<IRepo.Media>().Url(o, a.Job.url)).Uri, 
		};
		var	fetch = o.Get<HTTP.IFetch>();

		message.Options.Set(HTTP.IFetch.Job, "QuerySchedule");

		using var result = await fetch.Fetch(o, message);
		// The body is read before the status check so a failed response's text becomes the
		// exception Detail.
		var	content	= await result.Content.ReadAsStringAsync(o.Cancellation());

		if (!result.IsSuccessStatusCode)
			throw new OperationFailed(o, (int)result.StatusCode, nameof(OperationFailed)) { Detail = content };
		
		// A null parse result becomes InvalidFormat, which the retrying overload rethrows instead
		// of retrying.
		return JSON.Into<ISkd>(content, JSON.TEXT) ?? throw new InvalidFormat(o, 400) { Detail = "fail to parse program schedule" };
	}

	public Program.ISource? Skd => root;

	public Program.ISource? Build( IContext o, ISkd a )
	{
		return new SourceV4(o, a);
	}
	/// <summary>
	/// Returns null when the schema hashes match, including when both are null, so callers announce
	/// only a change. Otherwise it stores next and returns it, and a null next clears current.
	/// </summary>
	public Program.ISchedule? Current( Program.ISchedule? next )
	{
		lock (this)
		{
			if (current?.Schema.GetHashCode() == next?.Schema.GetHashCode())
				 return null;

			return (current = next);
		}
	}
	public void Schedule( IContext o, Program.ISource a )
	{
		lock (this)
		{
			// Cancelling the previous context stops its loop. Resetting current makes the first
			// program found by the new loop be announced even if its schema is unchanged.
			scheduling?.Cancel();
			// o becomes the new child context, so the loop below runs under it until Close or a
			// later Schedule cancels it.
			scheduling	 = (o = o.Next().Emit(new ProgramScheduled(a)));
			current		 = null;
			root		 = a;
		}

		o.Loop(
		async () =>
		{
			await o.Get<License.IControl>().Validate(o);

			var	now			= DateTimeOffset.Now;
			// n is the program for now and wait is the time until the next change; a null wait
			// means no further change.
			var (n, wait)	= a.Find(now);

			if (Current(n) is {} program)
				o.Emit(new ProgramBeginning(program));

			if (wait is null)
			{
				o.Emit(new ProgramInfinited("program will never changed until got new schedule"));
				await o.Wait(    );
			}
			else {
				o.Emit(new ProgramPending(wait.Value, "to be changed"));
				await o.Wait(wait.Value);
			}
		});
	}
	public void Schedule( IContext o )
	{
		var cfg   = o.Cfg<ISkd>();	
		var skd   = cfg.Find(o);

		// With nothing saved in config, nothing is scheduled.
		if (skd is null)
		{
			return;
		}

		var src   = Build(o, skd);
		
		Schedule(o, src);
	}
	public void Close(IContext o)
	{
		lock (this)
		{
			// Returns when no loop exists or it is already cancelled, so ProgramClosed is emitted
			// once per running loop.
			if (scheduling?.Cancelled() ?? true)
				return;

			scheduling?.Cancel();
			scheduling = null;
			current	   = null;
		}
		o.Emit(new ProgramClosed());
	}
	public void Clear (IContext o)
	{
		lock (this)
		{
			if (root is null)
				return;
			// Close takes the same lock again, which the re-entrant monitor allows. ProgramCleaned
			// later triggers the handler that drops the saved schedule.
			Close(o);
			root = null;
		}
		o.Emit(new ProgramCleaned());
	}

	public void Setup(IExpress app)
	{
		Setup(app, app.Get<Web.IListen>());

		app.Get<Dispatch.IControl>().Handle(
		Dispatch.Type.DirectoryDownload,
		async (o, a) =>
		{
			// While an exclusive background source is active, download jobs are rejected.
			if (root?.Exclusive ?? false)
				throw new NotAvailable(o, 409) { Detail = "background mode cannot play program", Status = 10003 };

			lock (this)
			{
				// A newer download cancels one still in progress. o becomes the fetching context,
				// so Build's cancellation checks see it.
				fetching?.Cancel();
				fetching	= o = o.Emit(new ProgramFetching());
			}

			var source	=   await Build(o, a);
			o.Emit(new ProgramFetched(source));
			await a.Fini(o);
			
			// The schedule is saved only after every file is fetched and the job is finished.
			o.Cfg<ISkd>().Save(o, source.Schema);

			Schedule(o, source);
		});
		app.On (
		delegate(object a, CloudEvent<RenderDisabled> e)
		{
			var o = app.Context(e);
			// The background program comes from an embedded resource. A missing stream, string or
			// parse result gives null and then NotAvailable.
			var v = Format.Stream(Assembly.GetExecutingAssembly(), @"Component.Bkmode.json")	switch
			{	{} x
					=> Format.String(x)	switch
					{	{} y
							=> JSON.   Into<ISkd>(y, JSON.TEXT),
						null 
							=> null,
					},
				null
					=> null
			};
			if (v is not {} f)
				throw new NotAvailable(o, 409) { Detail = "bk-mode program not found" };

			Schedule
			(
				o
			,	new SourceV4(o, f) 
				{	Exclusive	= true	// BKMODE
				}
			);
		});
		app.On (
		delegate(object a, CloudEvent<RenderEnabled> e)
		{
			var o = app.Context(e);

			Clear(o);
		});
		app.On (
		delegate(object a, CloudEvent<MonitorOff>		e)
		{
			var o = app.Context(e);

			Close(o);
		});
		app.On (
		delegate(object a, CloudEvent<MonitorOn>		e)
		{
			// ignore earlier event
			if (registered != true)
				return;

			var o = app.Context(e);

			Schedule(o);
		});
		// Binds ISkd config to the "CurrentProgram" key used by Find, Save and Drop.
		app.Use<ISkd>(app.Get<Config5.IControl>().JSON<ISkd>("CurrentProgram"));
		app.On (
		delegate(object a, CloudEvent<DeviceTerminated>	e)
		{
			var o = app.Context(e);
			
			o.Cfg<ISkd>().Drop(o);
		});
		app.On (
		delegate( object a, CloudEvent<ProgramCleaned>	e)
		{
			var o = app.Context(e);
			
			o.Cfg<ISkd>().Drop(o);
		});
		// A second DeviceTerminated handler; together with the one above it drops the saved
		// schedule, resets registered and clears the player.
		app.On (
		delegate(object a, CloudEvent<DeviceTerminated>	e)
		{
			registered.Set(false);

			var o = app.Context(e);
			
			Clear(o);
		});
		app.On (
		delegate(object a, CloudEvent<LicenseExpired>	e)
		{
			var o = app.Context(e);

			// ignore if premise not required
			if (o.Cfg<DeviceSolution>().Find(o)?.Use(IExpress.Premise) !=   true)
				return;

			Close(o);
		});
		app.On (
		delegate(object a, CloudEvent<RegistrationFound>e)
		{
			registered.Set(true);

			var o = app.Context(e);

			Schedule(o);
		});
	}
	static void Setup(IExpress app, Web.IListen http)
	{
		var iam = app.Get<Security.IAM>();

		// Each route name is registered with an empty callback. The routes below call Determine on
		// it before acting.
		iam.Authorize(
			Player.IControl.ProgramSchedule,	static (o, v) => {});
		iam.Authorize(
			Player.IControl.ProgramMinimize,	static (o, v) => {});
		iam.Authorize(
			Player.IControl.ResumePlaying,		static (o, v) => {});
		iam.Authorize(
			Player.IControl.ResumePlayingRPC,	static (o, v) => {});

		http.Get(Player.IControl.ProgramSchedule,
		async  (o, req, res) =>
		{
			await (await req.Identity(o)).Determine(o, Player.IControl.ProgramSchedule);
			{
				if (o.Cfg<ISkd>().Find(o)	is not {} skd)
					 throw new NotFound(o, 404) { Detail = "there is no programs" };
				else await res.Json(o, skd);
			}
		});
		http.Post(Player.IControl.ProgramMinimize,
		async  (o, req, res) =>
		{
			await (await req.Identity(o)).Determine(o, Player.IControl.ProgramMinimize);
			{
				o.Get<Program.IControl>().Hide(o, null);
			}
		});
		http.Post(Player.IControl.ResumePlaying,
		async  (o, req, res) =>
		{
			await (await req.Identity(o)).Determine(o, Player.IControl.ResumePlaying);
			{
				o.Get<Program.IControl>().Play(o);
			}
		});
		http.Get (Player.IControl.ResumePlayingRPC,
		async  (o, req, res) =>
		{
			await (await req.Identity(o)).Determine(o, Player.IControl.ResumePlayingRPC);
			{
				o.Get<Program.IControl>().Play(o);
			}
		});
	}
}
