/*
 * Wraps a scheduled media schema entry with playback state: expiry parsed from the schema, local
 * file and thumbnail paths resolved through the media repository at construction, and a corruption
 * flag with an optional retry time. The Corrupt overloads set that state under a lock on the
 * instance, and Playable reads it to decide whether the item may play at a given moment.
 */
using System;
using System.IO;
using RallaVia.Program;
using static RallaVia.IRepo;
using static RallaVia.IProgram;
namespace RallaVia.Media;
record MediaV4(IProgram.Skd.Media Schema) : IMedia
{
    private DateTimeOffset? RetryAfter = null;
    private bool? Corruption = null;
    public DateTimeOffset? Expiration { get; } = Schema.expiration_time is not null ? Format.RFC3339(Schema.expiration_time) : null;
    /// <summary>
    /// Falls back to the schema itself as the font source when it has no separate font property.
    /// </summary>
    public IProgram.Skd.Font Font { get; } = Schema.font_prop is not null ? Schema.font_prop : Schema;
    public TimeSpan? RetryDelay => Retryable() ? TimeSpan.FromSeconds(5) : null;
    public Program.Media Type { get; init; } = (Program.Media)Schema.media_type_id;
    public Uri? Thumb { get; }
    public Uri? Uri { get; }
    public Uri File => Exist ? Uri! : throw new FileNotFoundException("missing", Uri?.LocalPath);
    public bool Exist => System.IO.File.Exists(Uri?.LocalPath);
    public bool Corrupted() { lock (this) return Corruption ?? false; }
    public bool Retryable() => Type switch { Program.Media.Html => true,
                                             Program.Media.Youtube => true,
                                             Program.Media.WebMedia => true,
                                             Program.Media.Weather => true,
                                             Program.Media.Zip => true,
                                             Program.Media.Google => true,
                                             _ => Retrying() };
    public bool Retrying() { lock (this) return RetryAfter is not null; }
    public bool Playable(DateTimeOffset dt)
    {
        // An unexpired item plays if not corrupted; a corrupted one plays only once dt passes
        // RetryAfter, and never while no retry time is set.
        lock (this) return
            Expired(dt) ? false :
            !Corrupted() ? true :
            RetryAfter is null ? false :
            dt > RetryAfter;
    }
    /// <summary>
    /// A null Expiration makes the lifted comparison false, so such items never expire.
    /// </summary>
    public bool Expired(DateTimeOffset dt) =>
            dt > Expiration;
    public void Corrupt(OperationFailed e)
    {
        if (e.Retrydelay is not null) Corrupt(e.Retrydelay.Value);
        else Corrupt(true);
    }
    public void Corrupt(System.Exception e)
    {
        if (e is OperationFailed oe) Corrupt(oe); else Corrupt(true);
    }
    public void Corrupt(TimeSpan delay)
    {
        lock (this)
        {
            Corruption = true;
            RetryAfter = DateTimeOffset.Now + delay;
        }
    }
    public void Corrupt(bool flag)
    {
        lock (this)
        {
            // RetryDelay is read before the state changes, so the listed types get 5 s. Other
            // types get 5 s only if a retry time was already set. Otherwise RetryAfter becomes
            // null and the corruption is permanent.
            var delay = flag == false ? null : RetryDelay;
            Corruption = flag;
            RetryAfter = delay is null ? null
                       : DateTimeOffset.Now + delay;
        }
    }
    public MediaV4(IContext o, IProgram.Skd.Media schema) : this(schema)
    {
        // Without a url, Uri and Thumb stay null, so Exist is false and File throws.
        if (string.IsNullOrEmpty(schema.url)) return;
        var repo = o.Get<IRepo.Media>();
        Uri = new Uri(repo.Find(o, schema).Info.FullName);
        if (string.IsNullOrEmpty(schema.thumbnail_video_frame_1_url)) return;
        var file = repo.Find(o, schema, schema.thumbnail_video_frame_1_url);
        // Thumb is kept only when the thumbnail file is already on disk.
        Thumb = file.Info.Exists ? new Uri(file.Info.FullName) : null;
    }
}
