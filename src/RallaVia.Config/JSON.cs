/*
 * Keeps one value in a JSON file under Home, caching its compact serialized form in Text. Find
 * loads the file through Formatter.R or, when there is no file, creates it from Formatter.Init.
 * Save writes only when the compact text changes, and Drop deletes the file. Each change emits a
 * Config4 event and Updated, under a lock on the instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace RallaVia.Config;

internal record JSON<V>
(DirectoryInfo Home, string Name) : Config5.IElement<V>
{
  public readonly FileInfo FileInfo = new(Path.Combine(Home.FullName, Name));

  public IConfig4.Formatter<V> Formatter { get; init; } = new(default(Func<IContext, V>));
  /// <summary>
  /// Null until the file is loaded, created or saved; Find rereads the file only while it is null.
  /// </summary>
  public string Text;

  public V Drop(IContext o)
  {
    lock (this)
    {
      // Nothing stored, so no file deletion and no events.
      if (Text is null && !FileInfo.Exists) return default;
      var prev = Last(o);
      FileInfo.Delete();
      FileInfo.Refresh();
      Text = default;
      o.Emit<Config4Dropped<V>>(TaskScheduler.Default, new());
      Updated.Emit<V>(o, prev, default);
      return prev;
    }
  }
  /// <summary>
  /// The stored value, or default when the file does not parse, so that a corrupt file can
  /// still be replaced or dropped.
  /// </summary>
  V Last(IContext o)
  {
    try { return Find(o); }
    catch (System.Text.Json.JsonException) { return default; }
  }
  public V Find(IContext o)
  {
    lock (this)
    {
      if (Text is null && FileInfo.Exists)
      {
        // A file holding JSON null returns default and leaves Text null, so later calls read it
        // again.
        if (Format.Deserialize2<V>(File.ReadAllText(FileInfo.FullName), RallaVia.JSON.Format) is not { } next) return default;
        var value = Formatter.R(o, next);
        Text = Format.Serialize2(value, RallaVia.JSON.Format);
        o.Emit<Config4Loaded<V>>(TaskScheduler.Default, new());
        Updated.Emit<V>(o, default, value);
      }
      if (Text is null && Formatter.Init is { } init)
      {
        var next = init(o);
        var written = Formatter.W(o, next);
        // The file gets the pretty form of the W result, while Text keeps the compact form of the
        // value before W.
        File.WriteAllText(FileInfo.FullName, Format.Serialize2(written, RallaVia.JSON.Pretty));
        FileInfo.Refresh();
        Text = Format.Serialize2(next, RallaVia.JSON.Format);
        o.Emit<Config4Loaded<V>>(TaskScheduler.Default, new());
        Updated.Emit<V>(o, default, next);
      }
      return Text is null ? default : Format.Deserialize2<V>(Text, RallaVia.JSON.Format);
    }
  }
  public V Save(IContext o, V next)
  {
    lock (this)
    {
      var text = Format.Serialize2(next, RallaVia.JSON.Format);
      var prev = Last(o);
      // Unchanged text means no write and no events, and default is returned rather than the
      // previous value.
      if (text == Text) return default;
      var W = Formatter.W(o, next);
      File.WriteAllText(FileInfo.FullName, Format.Serialize2(W, RallaVia.JSON.Pretty));
      FileInfo.Refresh();
      Text = text;
      o.Emit<Config4Saved<V>>(TaskScheduler.Default, new());
      Updated.Emit<V>(o, prev, next);
      return prev;
    }
  }
}
