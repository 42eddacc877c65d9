/*
 * Registers a debug GET route that authenticates the caller, requires the QueryPrograms permission
 * and returns the IProgram.Skd configuration as JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;

using static System.Net.HttpStatusCode;

using System.Runtime.CompilerServices;

namespace RallaVia.Program;

internal record Http {

	private const string QueryPrograms = nameof(QueryPrograms);

	public static void Setup(IExpress app) {
		app.Service<IAM>().Authorize(QueryPrograms, (o, id) => {
		});
		app.Service<IWeb>().Get($"/debug/v3/programs", async (o, req, res) => {
			var id = await req.Authenticate(o);
			await id.Can(QueryPrograms).Evaluate(o);
			// A null lookup ends the request with a not-found error instead of writing an empty
			// body.
			var body = o.Service<IConfig4<IProgram.Skd>>().Find(o) ?? throw new NotFound(o) {
				Detail = "there is no programs"
			};
			await res.Json(o, body);
		});
	}

}
