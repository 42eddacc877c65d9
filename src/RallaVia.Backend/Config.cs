/*
 * Keeps three JSON config stores for a device's organization, attributes and properties in step
 * with device events. MQTT messages and heartbeat replies save whatever parts they carry, and
 * device termination drops all three. A changed remote URL drops the stored registration.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RallaVia.Backend;

record Config : IComponent
{
	public void Setup(IExpress app)
	{
		var config = app.Service<IConfig4>();

		app.Use(config.JSON<IBackend4.ApiV3EdgeDevOrganization>("DeviceOrg"));
		app.Use(config.JSON<IBackend4.ApiV3EdgeDevAttribute>("DeviceAttribute"));
		app.Use(config.JSON<IBackend4.ApiV3EdgeDevProperty>("DeviceProperty"));

		app.On<DeviceTerminated>((_, e) => {
			var cc = app.Context(e);

			cc.Service<IConfig4<IBackend4.ApiV3EdgeDevOrganization>>().Drop(cc);
			cc.Service<IConfig4<IBackend4.ApiV3EdgeDevAttribute>>().Drop(cc);
			cc.Service<IConfig4<IBackend4.ApiV3EdgeDevProperty>>().Drop(cc);
		});

		app.On<MQTTReceived>((_, e) => {
			var got = e.Data.Got.dev;
			// Only a non-broadcast message with status_id 20 emits DeviceActivated; a null
			// Broadcast counts as not broadcast.
			if(got?.status_id == 20 && !e.Data.Broadcast.GetValueOrDefault(false))
				app.Context(e).Emit(new DeviceActivated());
		});

		app.On<MQTTReceived>((_, e) => {
			if(e.Data.Got.dev?.org != null && !e.Data.Broadcast.GetValueOrDefault(false)) {
				var cc = app.Context(e);
				cc.Service<IConfig4<IBackend4.ApiV3EdgeDevOrganization>>().Save(cc, e.Data.Got.dev.org);
			}
		});

		app.On<HeartbeatReceived>((_, e) => {
			if(e.Data.Reply.org != null) {
				var cc = app.Context(e);
				cc.Service<IConfig4<IBackend4.ApiV3EdgeDevOrganization>>().Save(cc, e.Data.Reply.org);
			}

			if(e.Data.Reply.conf != null) {
				var cc = app.Context(e);
				// The stored attributes are a copy whose disable_rendering is true only when
				// background_pattern is true; a missing srps or bi gives false.
				cc.Service<IConfig4<IBackend4.ApiV3EdgeDevAttribute>>().Save(cc, e.Data.Reply.conf with {
					disable_rendering = e.Data.Reply.srps?.bi?.background_pattern == true
				});
			}

			if(e.Data.Reply.id != null) {
				var cc = app.Context(e);
				cc.Service<IConfig4<IBackend4.ApiV3EdgeDevProperty>>().Save(cc, e.Data.Reply);
			}
		});

		app.On<Config4Updated<DeviceConnection>>((_, e) => {
			var cc = app.Context(e);

			var old = e.Data.Prev;
			var cur = e.Data.Next;
			// Nothing is dropped when either value is absent. Only a RemoteUrl that differs
			// between two existing values drops the registration.
			if(old == null) return;
			if(cur == null) return;

			if(old.RemoteUrl == cur.RemoteUrl)
				return;

			cc.Get<IConfig4<IBackend4.ApiV3EdgeRegistration>>().Drop(cc);
		});
	}
}
