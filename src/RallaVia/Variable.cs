using Microsoft.Extensions.Configuration;

namespace RallaVia;

/// <summary>
/// An app variable (RALLAVIA_*), or a table name for Device.IDesktop.Query. Variable.Read loads the
/// variables from the optional settings file RallaVia.json beside the program and from the
/// environment, which wins.
/// </summary>
public record Variable(string Name)
{
    /// <summary>
    /// Holds the variables as Read loads them. Without it, Scope.Get(Variable) reads the process
    /// environment only.
    /// </summary>
    public interface ICache
    {
        string? Get(string key);
        string? Get(Variable key);
    }

    public static readonly Variable RALLAVIA_VERSION = new(nameof(RALLAVIA_VERSION));
    public static readonly Variable RALLAVIA_APPMODE = new(nameof(RALLAVIA_APPMODE));
    public static readonly Variable RALLAVIA_APPFLAVOR = new(nameof(RALLAVIA_APPFLAVOR));
    public static readonly Variable RALLAVIA_HTTPTIMEOUT = new(nameof(RALLAVIA_HTTPTIMEOUT));
    public static readonly Variable RALLAVIA_HTTPRETRYDELAY = new(nameof(RALLAVIA_HTTPRETRYDELAY));
    public static readonly Variable RALLAVIA_LASTBOOTUP = new(nameof(RALLAVIA_LASTBOOTUP));
    public static readonly Variable RALLAVIA_LASTMODIFIED = new(nameof(RALLAVIA_LASTMODIFIED));
    public static readonly Variable RALLAVIA_LIBVLCLOGEVENT = new(nameof(RALLAVIA_LIBVLCLOGEVENT));
    public static readonly Variable RALLAVIA_LIBVLCLOGLEVEL = new(nameof(RALLAVIA_LIBVLCLOGLEVEL));
    public static readonly Variable RALLAVIA_LIBVLCOPTIONS = new(nameof(RALLAVIA_LIBVLCOPTIONS));
    public static readonly Variable RALLAVIA_LICSRVURL = new(nameof(RALLAVIA_LICSRVURL));
    public static readonly Variable RALLAVIA_MQTTRETRYDELAY = new(nameof(RALLAVIA_MQTTRETRYDELAY));
    public static readonly Variable RALLAVIA_OFFLINEGRACEPERIOD = new(nameof(RALLAVIA_OFFLINEGRACEPERIOD));
    public static readonly Variable RALLAVIA_PACKAGENAME = new(nameof(RALLAVIA_PACKAGENAME));
    public static readonly Variable RALLAVIA_PLAYLISTRETRYDELAY = new(nameof(RALLAVIA_PLAYLISTRETRYDELAY));
    public static readonly Variable RALLAVIA_PROJECTNAME = new(nameof(RALLAVIA_PROJECTNAME));
    public static readonly Variable RALLAVIA_TRIALEXPIREMAX = new(nameof(RALLAVIA_TRIALEXPIREMAX));
    public static readonly Variable RALLAVIA_VERSIONCODE = new(nameof(RALLAVIA_VERSIONCODE));
    public static readonly Variable RALLAVIA_VERSIONNAME = new(nameof(RALLAVIA_VERSIONNAME));
    public static readonly Variable RALLAVIA_WEBYTPLAYERCLICKABLE = new(nameof(RALLAVIA_WEBYTPLAYERCLICKABLE));

    /// <summary>
    /// Any string converts, so a table name passes as a Variable too. Record equality compares
    /// Name.
    /// </summary>
    public static implicit operator Variable(string name) => new(name);

    public override string ToString() => Name;

    record Cache(IConfiguration Conf) : ICache
    {
        /// <summary>
        /// A key found in neither source gives null.
        /// </summary>
        public string? Get(string key) => Conf[key];

        public string? Get(Variable key) => Conf[key.Name];
    }

    public static void Read(IExpress app)
    {
        // Sources added later win, so the environment overrides the file. A missing file is no
        // error.
        var conf = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "RallaVia.json"), optional: true)
            .AddEnvironmentVariables()
            .Build();
        app.Service<ICache>(new Cache(conf));
    }
}
