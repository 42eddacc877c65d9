using System;
using System.IO;
using System.Threading.Tasks;
using Google.Protobuf;

namespace RallaVia.Config;

/// <summary>
/// A protobuf message kept as its binary form in a file, with the events of JSON&lt;V&gt;.
/// </summary>
internal record GRPC<V>
(DirectoryInfo Home, string Name) : Config5.IElement<V> where V : IMessage<V>, new()
{
  public readonly FileInfo FileInfo = new(Path.Combine(Home.FullName, Name));

  static readonly MessageParser<V> Parser = new(() => new V());
  /// <summary>
  /// Bytes of the current value; null until loaded.
  /// </summary>
  public byte[] Data;

  public V Drop(IContext o)
  {
    lock (this)
    {
      // Nothing stored, so no file deletion and no events.
      if (Data is null && !FileInfo.Exists) return default;
      var prev = Last(o);
      FileInfo.Delete();
      FileInfo.Refresh();
      Data = default;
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
    catch (InvalidProtocolBufferException) { return default; }
  }
  public V Find(IContext o)
  {
    lock (this)
    {
      if (Data is null && FileInfo.Exists)
      {
        Data = File.ReadAllBytes(FileInfo.FullName);
        var value = Parser.ParseFrom(Data);
        o.Emit<Config4Loaded<V>>(TaskScheduler.Default, new());
        Updated.Emit<V>(o, default, value);
      }
      return Data is null ? default : Parser.ParseFrom(Data);
    }
  }
  public V Save(IContext o, V next)
  {
    lock (this)
    {
      var bytes = next.ToByteArray();
      var prev = Last(o);
      // Unchanged value: no write, no events, and default is returned.
      if (Data is not null && bytes.AsSpan().SequenceEqual(Data)) return default;
      File.WriteAllBytes(FileInfo.FullName, bytes);
      FileInfo.Refresh();
      Data = bytes;
      o.Emit<Config4Saved<V>>(TaskScheduler.Default, new());
      Updated.Emit<V>(o, prev, next);
      return prev;
    }
  }
}
