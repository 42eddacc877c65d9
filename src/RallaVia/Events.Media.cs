namespace RallaVia;

// Events of schedules, playback, media, downloads, speech and the renderer.

/// <summary>
/// Base: the interaction that fired, with the id shared by the events of one trigger.
/// </summary>
public record InteractionTriggered(string Id, Interaction.IElement Elem);
/// <summary>
/// Base carries the Id that ties this reading to the interaction that fired. Value is compared by
/// reference, so two triggers with equal readings are still unequal records.
/// </summary>
public record SensorTriggered(InteractionTriggered Base, IEnumerable<Sensor.Value> Value);

public record InteractionAllowed(IEnumerable<string> Keys);
public record InteractionEvaluated(Interaction.IElement Elem);
public record InteractionDropped(string Reason);
public record InteractionLaunched();
public record InteractionPending(TimeSpan Delay, string Reason);
public record InteractionExpired();
public record SensorUpdated(IEnumerable<string> Keys);
public record SensorCleaned();

public record ProgramFetching();
public record ProgramFetched(Program.ISource Source);
public record ProgramScheduled(Program.ISource Source);
public record ProgramBeginning(Program.ISchedule Current);
public record ProgramPending(TimeSpan Wait, string Reason);
public record ProgramInfinited(string Reason);
public record ProgramClosed();
public record ProgramCleaned();
public record ProgramPlaying(Program.ISchedule Sche);
/// <summary>
/// On is optional for played, showed and ended. ProgramIdled and ProgramInteracted always carry
/// one.
/// </summary>
public record ProgramPlayed(Program.ISchedule Sche, Program.IElement Elem, SensorTriggered? On);
public record ProgramShowed(Program.ISchedule Sche, Program.IElement Elem, SensorTriggered? On);
public record ProgramEnded(Program.ISchedule Sche, Program.IElement Elem, SensorTriggered? On)
{
    /// <summary>
    /// The end of an overlay (Show), not of a scheduled program.
    /// </summary>
    public bool? Dialog { get; init; }
}
public record ProgramBooking(Program.IElement Elem);
public record ProgramIdled(Program.IElement Elem, SensorTriggered On);
public record ProgramInteracted(Program.IElement Elem, SensorTriggered On);
public record ProgramMinimizing(TimeSpan Duration);
public record ProgramLocked(string Reason);
public record ProgramUnlocked();
public record ProgramStopped();
public record ProgramDropped();

public record BlockPlaying(Block.IElement Block);
public record BlockPlayed(Block.IElement Block);
public record BlockEnded(Block.IElement Block);
public record BlockStopped(Block.IElement Block);
public record BlockForwarding(Block.IElement Block);
public record BlockBackwarding(Block.IElement Block);
public record BlockSwitching(Block.IElement Block)
{
    /// <summary>
    /// List and Item are set independently, so a handler can't assume that one implies the other.
    /// </summary>
    public string? List { get; init; }
    public int? Item { get; init; }
}
public record BlockRecovering(Block.IElement Block, TimeSpan Delay);
public record BlockClicked(Block.IElement Block, SensorTriggered On);

public record MediaPlayed(Program.IContent Item)
{
    public SensorTriggered? Event { get; init; }
}
public record MediaEnded(Program.IContent Item)
{
    /// <summary>
    /// Nullable flags: null means the flag was not set, which a handler should not read as true.
    /// </summary>
    public bool? Closed { get; init; }
    public bool? Corrupted { get; init; }
    public SensorTriggered? Event { get; init; }
}
public record MediaExpiring(Program.IContent Item, TimeSpan Remain);
public record MediaExpired(Program.IContent Item);
public record MediaRecovering(Program.IContent Item);
public record MediaCorrupted(Program.IContent Item);
public record MediaOpened(string Player)
{
    /// <summary>
    /// Optional, so a player that reports no rate leaves it null.
    /// </summary>
    public float? FPS { get; init; }
}
public record MediaClosed();

public record DownloadStarting(string Name);
public record DownloadUpdated(string Text);
public record DownloadCompleted();
public record DownloadCorrupted(string Reason);
public record DownloadResumed(string Reason);
public record DownloadDeleting(string Name);
public record DownloadCleaned(string Group);

public record SpeechFocused();
public record SpeechUnfocused();

public record RenderEnabled();
public record RenderDisabled(string? Reason);
public record RenderNotified(string Reason);
