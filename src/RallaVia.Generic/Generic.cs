/*
 * Runs a callback over play log records, reporting failures to the context and stopping on
 * cancellation; clips a record's play span to an export job's window; and stores printer controls
 * by key name.
 */
using System;
using System.Collections.Generic;

namespace RallaVia.Generic;

internal static class PlaystatsExtensions
{
	public static void Foreach(this IEnumerable<Playlog.Record> list, IContext o, Action<Playlog.Record> cb)
	{
		foreach (var x in list)
		{
			// Cancellation is checked before each record, and a failing callback is emitted while
			// the loop goes on.
			if (o.Cancelled()) return;
			try { cb(x); }
			catch (OperationCanceledException) { /* ignore */ }
			catch (OperationFailed e)
			{ o.Emit(e); }
			catch (Exception e) { o.Emit(e); }
		}
	}
	public static

	TimeSpan? Duration(this Playlog.Record log, Playstats.IExporter.Job job)
	{
		// With no end reason, play runs to the job's end: for a job from 10:00 to 11:00 and a
		// start at 10:30, the result is 30 minutes.
		var end = log.end_reason?.trigger_at ?? job.End;
		end = end > job.End ? job.End : end;
		var begin = log.start_reason.trigger_at;
		begin = begin < job.Begin ? job.Begin : begin;
		var overlap = end - begin;
		return overlap > TimeSpan.Zero ? overlap : default(TimeSpan?);
	}
}
internal record PrinterV1 : IComponent, Printer.ICollect
{
	readonly Dictionary<String, Object> Dict = new();
	public Printer.IControl<Program.IElement>? Find(Printer.Key k)
		=> Dict.TryGetValue(k.Name, out var value) ? value as Printer.IControl<Program.IElement> : null;
	public void Join<A>(Printer.Key k, Printer.IControl<A> v)
	{
		// Removing first lets a later Join replace an earlier control of the same name.
		Dict.Remove(k.Name);
		Dict.TryAdd(k.Name, v);
	}
	public void Setup(IExpress app) { }
}
