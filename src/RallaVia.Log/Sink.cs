/*
 * Writes the app's errors and events to a daily-rolling Serilog file in its log directory,
 * subscribing once to both emitters.
 */
using Serilog;
using Serilog.Events;

namespace RallaVia.Log;

record Sink : IComponent
{
   static ILogger Get(DirectoryInfo dir, string name)
   {
      var cfg = new LoggerConfiguration();

      cfg.MinimumLevel.Information();

      // Serilog puts the yyyyMMdd day stamp, plus an _NNN suffix after a 100 MiB roll, before the
      // .log extension; it keeps 30 files, and each line starts with a three-letter level.
      Serilog.FileLoggerConfigurationExtensions.File(cfg.WriteTo,
         dir.FullName + "/" + name + "."
         + ".log", LogEventLevel.Information, "{Level:u3}{Message:lj}{NewLine}{Exception}",
         null, 104857600, null, false,
         false, default, RollingInterval.Day,
         true, 30, default, null, default);

      return cfg.CreateLogger();
   }

   public void Setup(IExpress app)
   {
      var dir = app.Home(IExpress.LOG);

      var log = Get(dir, "app");

      // Errors are logged at Warning level and events at Information level.
      app.ErrorEmitted += (_, e) =>
      {
         string text = e.ToString();

         log.Warning("{text}", text);
      };

      app.EventEmitted += (_, e) =>
      {
         string text = e.ToString();

         log.Information("{text}", text);
      };
   }
}
