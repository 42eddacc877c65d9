/*
 * Records the host's emitted errors and events in a daily-rolling Serilog file and packs log files
 * into an in-memory zip archive. Sink.Setup subscribes to the host's events, writing errors at
 * Warning level and events at Information. The dated Zip first awaits WEL exports of the
 * Application and System Windows event logs into the log directory, then archives that day's log
 * files along with those .evtx exports. The undated Zip archives every .log file, and both return
 * the archive rewound to its start.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using RallaVia.Log;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace RallaVia.Foundation;
record Log
{
    public record Sink : IComponent
    {
        public void Setup(IExpress app)
        {
            var dir = app.Home(IExpress.LOG);

            var log = Get(dir, "app");

            app.ErrorEmitted 
                += (_, e) => 
                { 
                    var text = e.ToString();
                    log.Warning("{text}", text); 
                };

            app.EventEmitted
                += (_, e) =>
                {
                    var text = e.ToString();
                    log.Information("{text}", text);
                };
        }

        static ILogger Get(DirectoryInfo dir, string name)
        {
            // Serilog inserts the period stamp before the extension, so the path "app..log" yields
            // names like "app.yyyyMMdd.log", and "app.yyyyMMdd_001.log" after a size roll.
            var log = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File($"{dir.FullName}/{name}..log"
                , LogEventLevel.Information
                , "{Level:u3}{Message:lj}{NewLine}{Exception}"
                , fileSizeLimitBytes: 100 << 20
                , rollingInterval: RollingInterval.Day
                , rollOnFileSizeLimit: true
                , retainedFileCountLimit: 30);

            return log.CreateLogger();
        }
    }

    public record Export : RallaVia.Log.IExport
    {
        public async Task<Stream> Zip(IContext o, DateTimeOffset date)
        {
            var day = date.ToString("yyyyMMdd");
            var dir = o.Home(IExpress.LOG);
            var stream = new MemoryStream();

            o.Emit(new LogExporting("WEL"));

            await Task.WhenAll(new WEL(WEL.Application, date).Export(o, dir)
                             , new WEL(WEL.System, date).Export(o, dir)
                             , Task.CompletedTask);

            // The first two patterns match the rolled Serilog names for that day, and the third
            // matches the wevtutil exports written by WEL.
            var rules = new[] { $"*{day}_*.log"
                              , $"*{day}.log" 
                              , "log.*.evtx" };

            o.Emit(new LogExporting("LOG"));

            // leaveOpen is true so that disposing the archive writes its directory while the
            // MemoryStream stays usable for the caller.
            using(var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var file in rules.SelectMany(pattern => dir.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly)))
                {
                    // Each entry name is prefixed with the log directory's name, so the files sit
                    // under one folder inside the archive.
                    var name = Path.Combine(dir.Name, file.Name);
                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);

                    // FileShare.ReadWrite allows reading a file that the logger still holds open
                    // for writing.
                    using (var read = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var write = entry.Open())
                        await read.CopyToAsync(write, o.Cancellation());
                }

            // Without this rewind, a reader would begin at the end of the written archive.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public async Task<Stream> Zip(IContext o)
        {
            var dir = o.Home(IExpress.LOG);
            var stream = new MemoryStream();

            var rules = new[] { "*.log" };

            o.Emit(new LogExporting("LOG"));

            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var file in rules.SelectMany(pattern => dir.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly)))
                {
                    var name = Path.Combine(dir.Name, file.Name);
                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);

                    using (var read = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var write = entry.Open())
                        await read.CopyToAsync(write, o.Cancellation());
                }

            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
    }

    public record WEL(string Type, DateTimeOffset From)
    {
        public static readonly string Application = nameof(Application);
        public static readonly string System = nameof(System);
        public static readonly string Full = "Full";

        public Task Export(IContext o, DirectoryInfo dir)
        {
            // The query window runs from From's UTC instant to 24 hours later, end excluded; local
            // midnight at +02:00 starts at 22:00 UTC the day before.
            var a = From.UtcDateTime;
            var b = a.AddDays(1);


            var desktop = o.Get<Device.IDesktop>();

            // "epl" exports the named log to log.{Type}.evtx, overwriting any earlier export,
            // filtered by the XPath time window.
            var command = desktop.Command("wevtutil"
                                         , "epl"
                                         , Type
                                         , Path.Combine(dir.FullName, $"log.{Type}.evtx")
                                         , "/ow:true"
                                         , $"/q:\"*[System[TimeCreated[@SystemTime >= '{a:O}' and @SystemTime < '{b:O}']]]\"");

            return desktop.Launch(o, command);
        }
    }
}
