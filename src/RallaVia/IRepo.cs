namespace RallaVia;

/// <summary>
/// The local stores of downloaded files: Media (schedule media and other downloads) and OTA
/// (update packages).
/// </summary>
public partial interface IRepo
{
    public interface Media
    {
        /// <summary>
        /// What to download and how to check it: the file name under GroupName, its size, a
        /// checksum test and how long it may be kept.
        /// </summary>
        public record Transfer(string FileName, Uri RemoteUrl)
        {
            public string? GroupName { get; init; }
            public ulong? ContentSize { get; init; }
            public Func<Stream, bool>? CheckSum { get; init; }
            public TimeSpan? TimeToLive { get; init; }
        }

        /// <summary>
        /// The address of a server path: relative ones are taken against the CMS server.
        /// </summary>
        Uri Url(IContext o, string url);
        Uri Url(IContext o, Uri url);

        /// <summary>
        /// Whether the disk has this many bytes free.
        /// </summary>
        bool Available(IContext o, ulong size);
        DriveInfo Usage();

        IEnumerable<IFile> List(IContext o, IProgram.Skd skd);
        IFile Find(IContext o, IProgram.Skd.Media media);
        IFile Find(IContext o, IProgram.Skd.Media media, string url);
    }
}

/// <summary>
/// A downloadable file: where it lies, how much is still to fetch, and its download.
/// </summary>
public interface IFile
{
    FileInfo Info { get; }
    ulong Need { get; }
    ulong Size { get; }
    Task<FileInfo> Fetch(IContext o);
}
