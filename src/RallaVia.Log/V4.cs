/*
 * Packs log files into an in-memory zip, either every .log file or one day's files plus system log
 * exports; Setup registers the system log service and the file sink.
 */
using System.IO.Compression;
using Serilog;

namespace RallaVia.Log;

record V4 : ILog, IComponent
{
   public async Task<Stream> Zip(IContext o, DateTimeOffset date)
   {
      var day = date.ToString("yyyyMMdd");
      var dir = o.Home(IExpress.LOG);

      var stream = new MemoryStream();

      // Runs before the scan so files it writes into the directory get zipped.
      await o.Service<ILog.System>().Search(ILog.Collection.Full, date).Export(o, dir);

      // The first two patterns match Serilog's size-rolled and plain daily names; evtx files match
      // whatever their date.
      string[] patterns = { "*" + day + "_*.log", "*" + day + ".log", "log.*.evtx" };

      // leaveOpen keeps the MemoryStream usable once disposing the archive finishes it.
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
      {
         foreach (var fi in patterns.SelectMany(pattern => dir.EnumerateFiles(pattern)))
         {
            var rel = Path.Combine(dir.Name, fi.Name);

            var entry = zip.CreateEntry(rel, CompressionLevel.Optimal);

            // ReadWrite sharing lets files the logger still holds open be read.
            await using var read = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await using var write = entry.Open();

            await read.CopyToAsync(write, o.Cancellation());
         }
      }

      // Rewinds so the caller reads the zip from its start.
      stream.Seek(0, SeekOrigin.Begin);

      return stream;
   }

   public async Task<Stream> Zip(IContext o)
   {
      var dir = o.Home(IExpress.LOG);

      var stream = new MemoryStream();

      string[] patterns = { "*.log" };

      using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
      {
         foreach (var fi in patterns.SelectMany(pattern => dir.EnumerateFiles(pattern)))
         {
            var rel = Path.Combine(dir.Name, fi.Name);

            var entry = zip.CreateEntry(rel, CompressionLevel.Optimal);

            await using var read = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await using var write = entry.Open();

            await read.CopyToAsync(write, o.Cancellation());
         }
      }

      stream.Seek(0, SeekOrigin.Begin);

      return stream;
   }

   public void Setup(IExpress o)
   {
      o.Service<ILog.System>(new WEL());
      o.Service<IComponent>(new Sink());
   }
}
