using System;
using System.Threading.Tasks;

namespace RallaVia.Backend {
	record SRPv1: SRP.IControl {
		public SRP.IElement Element(SRP a) => new SimpleElement(a);

		record SimpleElement(SRP Self): SRP.IElement {
			internal string? fail;
			internal bool? done;

			/// <summary>
			/// Returns true only when the stored value changes; done starts null, so the first
			/// Connecting or Connected always reports.
			/// </summary>
			internal bool Connecting() { lock (this) { var a = done; done = false; return a != done; } }
			/// <summary>
			/// Clearing fail lets the same failure note report again after a reconnect.
			/// </summary>
			internal bool Connected() { lock (this) { var a = done; done = true; fail = null; return a != done; } }
			/// <summary>
			/// Only the note is compared, so repeated failures with an unchanged note report once.
			/// </summary>
			internal bool Failed(string? fail) { lock (this) { var a = this.fail; this.fail = fail; return a != this.fail; } }

			public Task Report(IContext o, IBackend4.ApiV3EdgeDevSrpQuery a) {
				// Fills in the element's name before the state checks below.
				if (string.IsNullOrEmpty(a.srp_name))
					return Report(o, a with { srp_name = Self.Name });
				// Statuses other than these three always reach the server.
				if (a.status_id == IBackend4.ApiV3EdgeDevSrpState.Connecting && !Connecting())
					return Task.CompletedTask;
				if (a.status_id == IBackend4.ApiV3EdgeDevSrpState.Connected && !Connected())
					return Task.CompletedTask;
				if (a.status_id == IBackend4.ApiV3EdgeDevSrpState.Failed && !Failed(a.note))
					return Task.CompletedTask;

				var http = o.Get<IBackend4>();

				return o.Then(() => http.Fetch(o, a));
			}

			public Task Detect(IContext o, SRP.IElement.Detection a) =>
				o.Then(async () => {
					try {
						return (await a(o, Self), default(Exception));
					} catch (System.OperationCanceledException e) {
						return (default(IBackend4.ApiV3EdgeDevSrpQuery), e);
					} catch (OperationFailed e) {
						o.Emit(e);
						return (default(IBackend4.ApiV3EdgeDevSrpQuery), e);
					} catch (Exception e) {
						o.Emit(e);
						return (default(IBackend4.ApiV3EdgeDevSrpQuery), e);
					}
				}).ContinueWith(t => {
					var (a, e) = t.Result;

					// A detection result keeps its fields but always carries this element's name.
					if (a is not null)
						return a with { srp_name = Self.Name };
					if (e is OperationCanceledException)
						return new IBackend4.ApiV3EdgeDevSrpQuery(Self.Name) {
							detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
							detection_update_time = Format.RFC3339(o.Event.Time),
							detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(0, "operation canceled")
						};
					if (e is Unreachable)
						return new IBackend4.ApiV3EdgeDevSrpQuery(Self.Name) {
							detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
							detection_update_time = Format.RFC3339(o.Event.Time),
							detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
						};
					if (e is OperationFailed f)
						return new IBackend4.ApiV3EdgeDevSrpQuery(Self.Name) {
							detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
							detection_update_time = Format.RFC3339(o.Event.Time),
							detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(f.Status, f.Detail ?? "fail to detect")
						};

					return new IBackend4.ApiV3EdgeDevSrpQuery(Self.Name) {
						detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
						detection_update_time = Format.RFC3339(o.Event.Time),
						detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
					};
				}).ContinueWith(t => Report(o, t.Result)).Unwrap();
		}
	}
}
