using System.Security.Cryptography;

namespace RallaVia.Repository;

/// <summary>
/// The media repository: the schedule's media files (and their thumbnails) under
/// Home(VAR)/Media, named after the media id, checked by file_size and md5, fetched by File with
/// curl; other downloads go to a group folder of their own.
/// </summary>
record Media : IRepo.Media, IComponent
{
    DirectoryInfo home = null!;

    public void Setup(IExpress app)
        => home = Directory.CreateDirectory(Path.Combine(app.Home(IExpress.VAR).FullName, nameof(Media)));

    public Uri Url(IContext o, string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u
        : new Uri(o.Cfg<DeviceConnection>().Find(o)?.RemoteUrl ?? throw new NotFound(o) { Detail = "server url is not found" }, url);

    public Uri Url(IContext o, Uri url) => url.IsAbsoluteUri ? url : Url(o, url.OriginalString);

    public bool Available(IContext o, ulong size) => (ulong)Usage().AvailableFreeSpace >= size;

    public DriveInfo Usage() => new(home.FullName);

    public IEnumerable<IFile> List(IContext o, IProgram.Skd skd)
        => skd.media_list
            .Where(m => !string.IsNullOrEmpty(m.url))
            .SelectMany(m => string.IsNullOrEmpty(m.thumbnail_video_frame_1_url)
                ? new[] { Find(o, m) }
                : new[] { Find(o, m), Find(o, m, m.thumbnail_video_frame_1_url) })
            .ToList();

    public IFile Find(IContext o, IProgram.Skd.Media media)
    {
        var url = Url(o, media.url!);
        return Find(new IRepo.Media.Transfer($"{media.id}{Path.GetExtension(url.AbsolutePath)}", url)
        {
            ContentSize = media.file_size,
            CheckSum = media.md5 is { } md5 ? s => Format.HEX(MD5.HashData(s)).Equals(md5, StringComparison.OrdinalIgnoreCase) : null,
        });
    }

    public IFile Find(IContext o, IProgram.Skd.Media media, string url)
    {
        var uri = Url(o, url);
        return Find(new IRepo.Media.Transfer($"{media.id}.thumb{Path.GetExtension(uri.AbsolutePath)}", uri));
    }

    public IFile Find(IRepo.Media.Transfer item) => new File(home, item);
}
