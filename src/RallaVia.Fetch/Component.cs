/*
 * Sends HTTP requests through a new client per call and wraps each send in events: HTTPSending
 * before it, HTTPReceived after it, and HTTPCancelled or HTTPRetrying on failure. Build sends a
 * copy of the request and caches the body bytes in the request options. The shared job table keeps
 * one context per job key, and a newer request cancels the older one.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IFetch = RallaVia.HTTP.IFetch;

namespace RallaVia.Fetch;

public record Component
{
	public static readonly IComponent V4 = new V4();
}

record V4 : IFetch
{
	public readonly Dictionary<string,IContext> JobQueue = new();

	public async  Task<HttpResponseMessage> Fetch(IContext a, HttpRequestMessage query)
	{
		var          o  = IContext.Emit<HTTPSending>(a,new HTTPSending(query.Method.ToString(),query.RequestUri?.ToString() ?? "/"));
		using var    h  = new HttpClientHandler();

		// The custom validator is installed only when the TLS option is present and false.
		// Otherwise the callback stays null and default certificate validation applies.
		h.ServerCertificateCustomValidationCallback = query.Options.TryGetValue(IFetch.TLS,out bool b) && ! b
			? TLS.CertificateValidator(o)
			: null;

		using var    c  = new HttpClient(h,disposeHandler:false){ Timeout = Timeout(o,query) };

		// A retry re-enters Fetch with the same query, so the header added on the first attempt
		// keeps that attempt's event id.
		if (!query.Headers.Contains("X-Request-ID"))
			query.Headers.Add("X-Request-ID", o.Event.Id.ToString());

		if (query.Options.TryGetValue(IFetch.Job,out var i))
			lock (this)
			{
				// The earlier context for the same job key is cancelled before this one takes its
				// place.
				if (JobQueue.Remove(i,out var jo))
					jo.Cancel();

				JobQueue.TryAdd(i,o);
			}

		try
		{
			using var j = await Build(o,query);

			// The call returns once headers arrive, and the caller reads the body.
			var r = await c.SendAsync(j,HttpCompletionOption.ResponseHeadersRead,o.Cancellation());

			o.Emit<HTTPReceived>(new (r.StatusCode, DateTimeOffset.Now - o.Event.Time));

			return r;
		}
		catch (HttpRequestException e)
		{
			if ( o.Cancelled() ) {
				o.Emit<HTTPCancelled>(new());
				throw new OperationCanceledException(string.Empty,e);
			}

			// Without a retry delay, a socket error becomes Unreachable carrying its native code.
			// Any other failure becomes OperationFailed with status 500.
			if ( ! query.Options.TryGetValue(IFetch.Retrydelay,out var d) ) {
				if ( !(e.InnerException is System.Net.Sockets.SocketException f) )
					throw new OperationFailed(o,500,nameof(OperationFailed),e.InnerException!){ Detail = e.Message };

				throw new Unreachable( o, f.NativeErrorCode, default ){ Detail = f.Message };
			}

			o.Emit(e);
			o.Emit<HTTPRetrying>(new (d));
			await o.Wait(d);

			return await Fetch(a, query);
		}
	}
	static async Task<HttpRequestMessage> Build(IContext o, HttpRequestMessage query)
	{
		var          r  = new HttpRequestMessage(query.Method,query.RequestUri){ Version = query.Version };

		foreach (var   header in query.Headers)                    r.Headers.TryAddWithoutValidation(header.Key,header.Value);
		if ( query.Content != null )
		{			
			// The body is read once and cached under Clone, so retries resend the same bytes.
			if ( query.Options.TryGetValue(IFetch.Clone,out byte[] b) )
				r.Content = new ByteArrayContent(b);
			else 
			{
				b = await query.Content.ReadAsByteArrayAsync(o.Cancellation());
				query.Options.Set(IFetch.Clone,b);
				r.Content =new ByteArrayContent(b);
			}
		}

		if ( r.Content != null && query.Content != null )
			foreach (var header in query.Content.Headers) r.Content.Headers.TryAddWithoutValidation(header.Key,header.Value);

		return r;
	}
	/// <summary>
	/// The request option wins, then RALLAVIA_HTTPTIMEOUT. When neither is set, the timeout is 30
	/// seconds.
	/// </summary>
	static TimeSpan Timeout(IContext o, HttpRequestMessage query) => query.Options.TryGetValue(IFetch.Timeout,out var ts) ? ts : Timeout(o);
	static TimeSpan Timeout(IContext o) => (o.Get(IExpress.RALLAVIA_HTTPTIMEOUT) is string s ? Format.Timeval(s) : null) ?? TimeSpan.FromSeconds(30);
	public     void Setup(IExpress o) {}
}
