using System.Threading.Tasks;

namespace RallaVia.Config;

internal static class Updated
{
  /// <summary>
  /// Raises a change under both names, Config4Updated and ConfigUpdated, so the handlers of either
  /// config API see it.
  /// </summary>
  public static void Emit<V>(IContext o, V prev, V next)
  {
    o.Emit<Config4Updated<V>>(TaskScheduler.Default, new(prev, next));
    o.Emit<ConfigUpdated<V>>(TaskScheduler.Default, new(prev, next));
  }
}
