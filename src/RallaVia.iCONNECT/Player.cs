/*
 * Adapts the lazily built Playback to the advertising player, wrapping each ready item in Media
 * and completing with null otherwise.
 */
namespace RallaVia.iCONNECT;

internal record Player: Advertise.IPlayer<Advertise.IProvider.iCONNECT>, IComponent {
  public Lazy<Playback> Playback = new();

  public Task<Advertise.IMedia> Next(IContext o, Program.IContent item) {
    var playback = Playback.Value.Next(o, item);
    if (null == playback) return Task.FromResult<Advertise.IMedia>(null);
    return Task.FromResult<Advertise.IMedia>(new Media(playback));
  }

  public void Setup(IExpress o) {
    // Replaces the default Lazy, so Playback is first created under the iCONNECT subdirectory when
    // Next first runs.
    Playback = new(() => new(o.Home(IExpress.VAR).CreateSubdirectory("iCONNECT")));
  }
}
