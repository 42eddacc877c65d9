/*
 * Keeps the latest value for each sensor output in a dictionary guarded by a lock, and exposes
 * HTTP routes that clear, write and read it. Values arrive as a JSON body or as query-string pairs
 * shaped name(output)=value. The interaction control filters them, then they are either merged
 * into the cache or replace it, and unless suppressed the control evaluates against the cache.
 * Lookups find an entry by key, can pick a list element by group index, and can then pick a
 * property by variable key.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RallaVia.Generic;

using Interaction = IProgram.Skd.Interaction;

internal
record SensorV3 : IComponent, Sensor.ICache
{
	/// <summary>
	/// Keyed "sensor/output". Every member reads or writes it only while holding lock(this).
	/// </summary>
	private readonly Dictionary<string, Sensor.Value> Dict = new Dictionary<string, Sensor.Value>();
	public
	SensorV3()
	{
	}

	/// <summary>
	/// Sensor "a" with output "b" gives "a/b". All three Key overloads build the same form, so
	/// stored values and lookups match.
	/// </summary>
	private static
	string Key(Interaction.Arguments a)
		=> string.Join('/', a.sensor, a.output);

	private static
	string Key(IProgram.Skd.Block.Variable a)
		=> string.Join('/', a.sensor, a.output);

	private static
	string Key(Sensor.Value a)
		=> string.Join('/', a.Sensor, a.Output);

	public
	void Update(IContext o, IDictionary<string, Sensor.Value> dict)
	{
		lock (this)
		{
			foreach (var i in dict)
			{
				// The incoming value replaces the stored one when its time is equal or later. An
				// older value is dropped.
				if (!this.Dict.TryGetValue(i.Key, out var stored)) { this.Dict.TryAdd(i.Key, i.Value); }
				else if (stored.At <= i.Value.At) { this.Dict[i.Key] = i.Value; }
			}
		}

		// The event lists every incoming key, including ones skipped above as older.
		if (dict.Any()) { o.Emit(new SensorUpdated(dict.Keys)); }
	}
	public
	void Update(IContext o, IEnumerable<Sensor.Value> list)
		=> this.Update(o, list.GroupBy(Key).ToDictionary(g => g.Key, g => g.OrderBy(v => v.At).Last()));

	public
	void Reset(IContext o, IEnumerable<Sensor.Value> list)
	{
		lock (this)
		{
			// C# locks are re-entrant, so the nested locks in Clear and Update succeed. Holding
			// the lock across both steps keeps readers from seeing the empty cache in between.
			this.Clear(o);
			this.Update(o, list);
		}
	}

	public
	void Clear(IContext o)
	{
		lock (this) { this.Dict.Clear(); }
		o.Emit(new SensorCleaned());
	}

	private static
	object Find(Interaction.Arguments a, IDictionary<string, object>? dict)
	{
		// An empty variable_key returns the whole decoded object rather than one property.
		if (string.IsNullOrEmpty(a.variable_key)) { return dict!; }
		if (dict == null || !dict.TryGetValue(a.variable_key!, out var e)) { return null!; }
		return e!;
	}
	private static
	object Find(Interaction.Arguments a, IEnumerable<JsonElement?>? list)
	{
		// A missing group index means the first element; an index past the end yields null.
		var i = a.group_index ?? 0;
		if (i >= list?.Count()) { return null!; }
		var e = list?.ToList().ElementAt(i);
		return Find(a, e);
	}
	private static
	object Find(Interaction.Arguments a, JsonElement? json)
	{
		// Non-object elements come back as their text form. Objects are turned into a dictionary
		// so variable_key can pick a property.
		if (json?.ValueKind != JsonValueKind.Object) { return json.ToString(); }
		var next = json is null ? null : JsonSerializer.Deserialize<IDictionary<string, object>>(json.Value, JSON.TEXT);
		return Find(a, next);
	}

	/// <summary>
	/// Strings pass through, null stays null, and anything else is serialized to JSON text.
	/// </summary>
	public
	string Text(Interaction.Arguments a)
		=> this.Find(a) switch
		{
			string text => text,
			null => null!,
			var data => JSON.Into(data, JSON.TEXT)
		};

	public
	object Find(Interaction.Arguments a)
	{
		lock (this)
		{
			if (!this.Dict.TryGetValue(Key(a), out var e)) { return null!; }
			// With a group index, the stored value is read as text and parsed as a JSON array
			// before indexing.
			if (a.group_index != null) { return Find(a, e.Format<IEnumerable<JsonElement?>>(text => text == null ? null! : JSON.Into<IEnumerable<JsonElement?>>(text, JSON.TEXT))); }
			return e.Data;
		}
	}

	public
	object Find(IProgram.Skd.Block.Variable a)
	{
		lock (this) { return this.Dict.TryGetValue(Key(a), out var e) ? e.Data : null!; }
	}

	public
	IEnumerable<Sensor.Value> Get()
	{
		// Returns a copy, so callers can enumerate it after the lock is released.
		lock (this) { return new List<Sensor.Value>(this.Dict.Values); }
	}

	public void
	Setup(IExpress app)
	{
		app.Use(new HTTPAPI());
	}

	private
	record HTTPAPI : IComponent<Web.IListen>
	{
public
HTTPAPI()
{
}
		/// <summary>
		/// The query "door(open)=1" gives sensor "door", output "open", value "1". Several values
		/// for one key become a list. Keys not shaped name(output) are dropped.
		/// </summary>
		private static
		IEnumerable<Sensor.Value> Build(System.Collections.Specialized.NameValueCollection querystring, DateTimeOffset now)
		{
			var dict = new Dictionary<string, string[]>();
			var tokenize = '&';

			foreach (var key in querystring.AllKeys)
			{
				if (string.IsNullOrEmpty(key)) { continue; }
				// Only the first entry for a repeated key is kept.
				dict.TryAdd(key, querystring.GetValues(key) ?? Array.Empty<string>());
			}

			return dict.Select(pair =>
			{
				var match = System.Text.RegularExpressions.Regex.Match(pair.Key, @"^([\w-_~/.+]+)\(([\w-_~/.+]+)\)$");
				if (!match.Success) return default;
				if (match.Groups.Count != 3) return default;
				var more = pair.Value.SelectMany(text => text.Split(tokenize));
				if (more.Count() > 1) { return new Sensor.Value(match.Groups[1].Value, match.Groups[2].Value, more) { At = now }; }
				if (more.Count() == 1) { return new Sensor.Value(match.Groups[1].Value, match.Groups[2].Value, more.First()) { At = now }; }
				return default;
			}).Where(data => data != default);
		}
		private static
		IEnumerable<Sensor.Value> Build(JsonNode json, DateTimeOffset now)
		{
			// A body that is no list of values gives null, which the route refuses as malformed.
			var list = JSON.Into<HTTPAPIv3PostSensorValues[]>(json.ToJsonString(), JSON.HTTP);
			if (list is null) { return null!; }
			// Numbers become doubles and strings stay strings. Any other JSON is kept as raw text,
			// and a missing value becomes an empty string.
			return list.Select(record => record.value switch
			{
				var a when a?.ValueKind == JsonValueKind.Number => new Sensor.Value(record.name, record.output, a?.GetDouble() ?? 0d) { At = now },
				var a when a?.ValueKind == JsonValueKind.String => new Sensor.Value(record.name, record.output, a?.GetString() ?? string.Empty) { At = now },
				var a => new Sensor.Value(record.name, record.output, a?.GetRawText() ?? string.Empty) { At = now }
			});
		}

		/// <summary>
		/// Each route registers its permission here and checks the caller against it before doing
		/// anything.
		/// </summary>
		public void Setup(IExpress app, Web.IListen http)
		{
			var iam = app.Service<Security.IAM>();
			iam.Authorize(Sensor.DeleteSensors);
			iam.Authorize(Sensor.UpdateSensors);
			iam.Authorize(Sensor.SelectSensors);
			iam.Authorize(Sensor.SelectSensorsRPC);

			http.Delete(Sensor.DeleteSensors, static async (IContext o, Web.IQuery req, Web.IReply res) =>
			{
				await (await req.Identity(o)).Determine(o, Sensor.DeleteSensors);

				o.Get<Sensor.ICache>().Clear(o);
				res.Status(HttpStatusCode.NoContent);
			});
			http.Post(Sensor.UpdateSensors, static async (IContext o, Web.IQuery req, Web.IReply res) =>
			{
				await (await req.Identity(o)).Determine(o, Sensor.UpdateSensors);

				// suppress=1 skips evaluation. reset=1 replaces the whole cache instead of merging
				// into it.
				var suppressIsEnabled = req.QueryString("suppress") == "1";
				var resetIsEnabled = req.QueryString("reset") == "1";
				IEnumerable<Sensor.Value> data;
				{
					var json = await req.Json(o);
					data = Build(json, o.Event.Time) ?? throw new InvalidFormat(o) { Detail = "malformed json body" };
				}
				var control = o.Get<RallaVia.Interaction.IControl>();
				var value = control.Accept(data);
				// If the control accepts nothing, the request fails and the cache is left
				// unchanged.
				if (!value.Any()) { throw new InvalidFormat(o) { Detail = "all sensor data is incorrect" }; }

				var cache = o.Get<Sensor.ICache>();
				if (resetIsEnabled) { cache.Reset(o, value); }
				else { cache.Update(o, value); }
				if (!suppressIsEnabled) { control.Evaluate(o, cache); }
				res.Status(HttpStatusCode.NoContent);
			});
			http.Get(Sensor.SelectSensors, static async (IContext o, Web.IQuery req, Web.IReply res) =>
			{
				await (await req.Identity(o)).Determine(o, Sensor.SelectSensors);

				var list = o.Get<Sensor.ICache>().Get();
				await res.Json(o, list.Select(item => new { item.At, item.Sensor, item.Output, Data = item.Data }));
			});
			http.Get(Sensor.SelectSensorsRPC, static async (IContext o, Web.IQuery req, Web.IReply res) =>
			{
				await (await req.Identity(o)).Determine(o, Sensor.SelectSensorsRPC);

				var suppressIsEnabled = req.QueryString("suppress") == "1";
				var resetIsEnabled = req.QueryString("reset") == "1";

				// Same pipeline as the POST route, with values read from the query string.
				var data = Build(req.QueryStrings(), o.Event.Time) ?? throw new InvalidFormat(o) { Detail = "malformed querystring" };
				var control = o.Get<RallaVia.Interaction.IControl>();
				var value = control.Accept(data);
				if (!value.Any()) { throw new InvalidFormat(o) { Detail = "all sensor data is incorrect" }; }

				var cache = o.Get<Sensor.ICache>();
				if (resetIsEnabled) { cache.Reset(o, value); }
				else { cache.Update(o, value); }
				if (!suppressIsEnabled) { control.Evaluate(o, cache); }
				res.Status(HttpStatusCode.NoContent);
			});
		}
	}

	private
	record HTTPAPIv3PostSensorValues
	{
		/// <summary>
		/// Fields missing from the body default to empty.
		/// </summary>
		public string name { get; init; } = string.Empty;
		public string output { get; init; } = string.Empty;
		public JsonElement? value { get; init; }
	}
}
