/*
 * Immutable records, each marking one stage of connecting, publishing, starting or stopping,
 * waiting, exporting or reporting, and carrying only that stage's data, such as a fault code with
 * its text or the target Uri.
 */
using System;

namespace RallaVia;

public record IntelligenceFaulted(int Code, string Text);
public record IntelligenceDisconnecting();
public record IntelligenceDisconnected();
public record IntelligenceConnecting(Uri Uri);
public record IntelligenceConnected();

public record IntelligencePublishing(byte[] Payload)
{
    /// <summary>
    /// Redeclaring the positional property lets this attribute apply, so JSON output leaves out the
    /// raw bytes and shows only Size.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Payload { get; init; } = Payload;

    public int Size => Payload.Length;
}

public record IntelligencePublished(Intelligence2.IRemote.PublishReport Pkt)
{
    /// <summary>
    /// As with the payload above, the report is kept out of JSON output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Intelligence2.IRemote.PublishReport Pkt { get; init; } = Pkt;
}

public record IntelligenceStarting(string Type);
public record IntelligenceStopping(string Type);
public record IntelligenceWaiting(TimeSpan Time, string For);
public record IntelligenceExporting(Intelligence2.IExport.Job Job);
public record IntelligenceExported();
public record IntelligenceReporting(Intelligence2.IExport.Job Job);
public record IntelligenceReported();
public record IntelligenceFound();
