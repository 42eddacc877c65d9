/*
 * Immutable event records for four video-analysis links: Facematch, ObjectVA, PeopleCount and
 * PeopleVision. Each link has records for its connection stages (discovery, connecting, connected,
 * unreachable, retrying, disconnecting) and for the messages and results it produces. Payloads
 * that are raw text or live connection objects are marked with JsonIgnore, so the JSON form keeps
 * only the event's other fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RallaVia {
public record FacematchDiscovered( string Version );
public record FacematchConnecting( Uri Uri );
/// <summary>
/// Records with no parameters compare equal to every other instance of the same type, so only the
/// type tells them apart.
/// </summary>
public record FacematchConnected();
public record FacematchUnreachable();
public record FacematchRetrying( TimeSpan Wait, string For );
public record FacematchDisconnecting();
public record FacematchDisconnected();
/// <summary>
/// The raw message text stays out of JSON output, so the serialized event is an empty object.
/// </summary>
public record FacematchReceived( [property: JsonIgnore] string Content );
public record FacematchReplied( IFacematch.Reply Reply );
public record FacematchDetected( IFacematch.Person Person );
public record FacematchRecognized( IFacematch.Match Person );
/// <summary>
/// Recognized and Settled carry the same IFacematch.Match payload and differ only by record type.
/// </summary>
public record FacematchSettled( IFacematch.Match Person );

public record ObjectVADiscovered( string Version );
public record ObjectVAConnecting( Uri Uri );
public record ObjectVAConnected();
public record ObjectVAUnreachable();
public record ObjectVADisconnecting();
public record ObjectVADisconnected();
public record ObjectVARetrying( TimeSpan Wait, string For );
/// <summary>
/// The property: target puts JsonIgnore on the generated property; on the parameter alone
/// System.Text.Json would still serialize the raw content.
/// </summary>
public record ObjectVAReceived( [property: JsonIgnore] string Content );
public record ObjectVAReplied( IObjectVA.Reply Reply );
/// <summary>
/// System.Text.Json enumerates List when the event is written, so a lazy sequence is evaluated at
/// that point.
/// </summary>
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
/// <summary>
/// Count is a uint, so a negative count cannot be stored.
/// </summary>
public record PeopleCountCounted( string Area, uint Count );
public record PeopleCountThrottled();

public record PeopleVisionUnreachable();
public record PeopleVisionReplied( int Code, string Text );
public record PeopleVisionDisconnecting();
public record PeopleVisionDisconnected();
public record PeopleVisionConnecting( Uri Uri );
public record PeopleVisionConnected();
/// <summary>
/// Unlike the other Retrying records, this one has no For field.
/// </summary>
public record PeopleVisionRetrying( TimeSpan Wait );
/// <summary>
/// Both fields are ignored, so this event serializes to an empty object.
/// </summary>
public record PeopleVisionReceived( [property: JsonIgnore] PeopleVision Conn, [property: JsonIgnore] string Content );
public record PeopleVisionFound( string Version );
/// <summary>
/// Conn is left out of JSON, but List is written.
/// </summary>
public record PeopleVisionReported( [property: JsonIgnore] PeopleVision Conn, IEnumerable<Proto.Scms.V3.Vision.Sense.EntryGroup> List );
public record PeopleVisionCounted( [property: JsonIgnore] PeopleVision Conn, Proto.Scms.V3.Vision.Sense.EntryGroup With );

}
