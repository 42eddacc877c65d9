/*
 * Stores one value as JSON in the user's domain-scoped isolated storage, in a file whose name is
 * derived from Name. Nothing is cached: Find reads the file on each call, Save overwrites it and
 * Drop deletes it, and both return the value Find read beforehand. No events are raised, and each
 * method locks the instance.
 */
using System.IO;
using System.IO.IsolatedStorage;

namespace RallaVia.Config;

internal record US4D<V>(string Name)
: Config5.IElement<V>
{
  public readonly string File = Format.BASE64(Format.BYTE(Name));

  public V Drop(IContext o)
  {
    lock (this)
    {
      using var Storage = IsolatedStorageFile.GetUserStoreForDomain();
      var prev = Find(o);
      if (Storage.FileExists(File)) Storage.DeleteFile(File);
      return prev;
    }
  }
  public V Find(IContext o)
  {
    lock (this)
    {
      using var Storage = IsolatedStorageFile.GetUserStoreForDomain();
      if (!Storage.FileExists(File)) return default;
      using var FileStream = Storage.OpenFile(File, FileMode.Open , FileAccess.ReadWrite, FileShare.ReadWrite);
      using var StreamReader = new StreamReader(FileStream);
      var text = StreamReader.ReadToEnd();
      FileStream.Close();
      return Format.Deserialize2<V>(text, RallaVia.JSON.Format);
    }
  }
  /// <summary>
  /// The lock is reentrant, so the nested lock in Save(string) does not block.
  /// </summary>
  public V Save(IContext o,         V next) { lock (this) return Save(o, Format.Serialize2(next, RallaVia.JSON.Format)); }
  public V Save(IContext o, string text)
  {
    lock (this)
    {
      // This read comes first because opening with FileMode.Create truncates the file.
      var prev = Find(o);
      using var Storage = IsolatedStorageFile.GetUserStoreForDomain();
      using var FileStream = Storage.OpenFile(File, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
      using var StreamWriter = new StreamWriter(FileStream);
      StreamWriter.Write(text);
      StreamWriter.Flush();
      return prev;
    }
  }
}
