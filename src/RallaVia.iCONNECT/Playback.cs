using System.IO;

namespace RallaVia.iCONNECT;

/// <summary>
/// Represents a Playback instance that manages the playback of playable media items.
/// </summary>
public record Playback {
  /// <summary>
  /// Initializes a new instance of the <see cref="Playback"/> class.
  /// </summary>
  /// <param name="Home">The directory info representing the home directory.</param>
  public Playback(DirectoryInfo Home) {
    this.Home = Home;
    Fetching = new();
    Playlist = new(Home);
  }

  public DirectoryInfo Home { get; init; }
  public readonly LazyTask Fetching;

  /// <summary>
  /// Represents the playlist that manages the playback of content items.
  /// </summary>
  public readonly Playlist Playlist;

  public void Deconstruct(out DirectoryInfo Home) => Home = this.Home;

  /// <summary>
  /// Retrieves the next playable item based on the specified context and content.
  /// </summary>
  /// <param name="o">The context object.</param>
  /// <param name="item">The content object.</param>
  /// <returns>The next playable item, or null if no item is available.</returns>
  public Playable Next(IContext o, Program.IContent item) {
    // The lock serializes callers, so the empty check and the fetch launch happen as one step per
    // call.
    lock (this) {
      // Without a server address there is nothing to ask for, so no advertisement is offered.
      if (string.IsNullOrEmpty(item.Media.Schema.content)) return null;
      if (!Playlist.Peek(out var peeked)) {
        Fetching.Launch(o, async () => {
          var cl = o.Service<IRemote>();
          var uri = new Uri(item.Media.Schema.content);
          var res = await cl.ApiPlaylistWithFileSize(o, new ApiPlaylistQuery(uri));
          Playlist.Apply(res);
          Playlist.Peek()?.Fetch(o);
          var repo = o.Service<IRepo.Media>();
          repo.Clear(o, "iCONNECT");
        });
        // The caller gets nothing this round; the list filled by the fetch is served on a later
        // call.
        return null;
      }
      return new(Playlist, peeked);
    }
  }
}
