using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RallaVia {
public record ObjectVARetrying( TimeSpan Wait, string For );
/// <summary>
/// The property: target puts JsonIgnore on the generated property; on the parameter alone
/// System.Text.Json would still serialize the raw content.
/// </summary>
public record ObjectVAReceived( [property: JsonIgnore] string Content );
public record ObjectVAReplied( IObjectVA.Reply Reply );
public record ObjectVADetected( IEnumerable<IObjectVA.Object> List );

public record PeopleCountDiscovered( string Version );
public record PeopleCountRedirected( Uri To );
public record PeopleCountDisconnecting();
public record PeopleCountDisconnected();
public record PeopleCountConnecting( Uri Uri );
/// <summary>
/// The live connection stays out of serialized JSON, so only the event itself is written.
/// </summary>
public record PeopleCountConnected( [property: JsonIgnore] IPeopleCount.Connection Conn );
public record PeopleCountUnreachable();
public record PeopleCountRetrying( TimeSpan Wait, string For );
public record PeopleCountReceived( [property: JsonIgnore] string Content );
public record PeopleCountReplied( IPeopleCount.Reply Reply );

}
