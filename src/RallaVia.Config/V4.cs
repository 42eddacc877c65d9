using System;
using System.Collections.Concurrent;
using System.IO;

namespace RallaVia.Config;

/// <summary>
/// The settings factory of both APIs (IConfig4 and Config5.IControl): JSON and protobuf files in
/// the app's CNF folder, isolated storage for US4D. One store per name, so every caller sees
/// the same value and the same events.
/// </summary>
internal record V4 : IConfig4, Config5.IControl, IComponent
{
  DirectoryInfo Home;
  ConcurrentDictionary<(string, Type), object> Stores = new();

  public void Setup(IExpress app)
  {
    Home = app.Home(IExpress.CNF);
    Stores = new();
  }

  T Store<T>(string name, Func<T> create) => (T)Stores.GetOrAdd((name, typeof(T)), _ => create());

  public IConfig4<V> JSON<V>(string name) => JSON(name, new IConfig4.Formatter<V>());
  public IConfig4<V> JSON<V>(string name, IConfig4.Formatter<V> f) => Store(name, () => new JSON<V>(Home, name) { Formatter = f });
  public IConfig4<V> US4D<V>(string name) => Store(name, () => new US4D<V>(name));

  Config5.IElement<V> Config5.IControl.JSON<V>(string name) => Store(name, () => new JSON<V>(Home, name));
  Config5.IElement<V> Config5.IControl.JSON<V>(string name, Config5.Hook<V> hook) => Store(name, () => new JSON<V>(Home, name) { Formatter = hook });
  Config5.IElement<V> Config5.IControl.US4D<V>(string name) => Store(name, () => new US4D<V>(name));
  Config5.IElement<V> Config5.IControl.GRPC<V>(string name) => Store(name, () => new GRPC<V>(Home, name));
}
