namespace RallaVia.Backend;

using static IBackend4;

internal partial record HeartbeatV6: Heartbeat.IControl {
}
