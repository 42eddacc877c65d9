namespace RallaVia.Lookup;

/// <summary>
/// The lookup through /api/operator/device/wheretogo and /ok (006 Backend.V4). The public lookup
/// server is the variable RALLAVIA_LOOKUPURL; a private cloud's is its portal.
/// </summary>
internal record V4 : ILookup, IComponent
{
    /// <summary>
    /// The lookup server chosen in this run ([] while none is: the stored portal then counts);
    /// [null] is the public one.
    /// </summary>
    readonly IContext.Atomic<Uri?[]> Site = new([]);

    public void Setup(IExpress app) => Site.Set([]);

    /// <summary>
    /// An empty code where no lookup server is known (a Premise device).
    /// </summary>
    public async Task<string> LookupCode(IContext o) => Where(o) is { } site ? await LookupCode(o, site) : string.Empty;

    public async Task<string> LookupCode(IContext o, Uri? site)
    {
        var cert = await LookupCert(o);
        var url = new UriBuilder(site ?? await LookupUri(o))
        {
            Query = $"device_type={cert.device_type}&device_id={Uri.EscapeDataString(cert.device_id)}",
        };
        return url.Uri.ToString();
    }

    public void Set(IContext o, Uri? site) => Site.Set([site]);

    public Task<ILookup.Cert> LookupCert(IContext o)
    {
        var info = o.Cfg<DeviceInformation>().Find(o) ?? throw new NotFound(o) { Detail = "unable to find device information" };
        return Task.FromResult(new ILookup.Cert(1, info.ClientId ?? string.Empty));
    }

    public Task<Uri> LookupUri(IContext o) => Task.FromResult(Where(o) ?? throw new NotFound(o) { Detail = "no lookup server" });

    Uri? Where(IContext o)
        => (Site.Get() is [var set] ? set : o.Cfg<DeviceSolution>().Find(o)?.PortalUrl)
            ?? Format.Url(o.Get("RALLAVIA_LOOKUPURL"), Uri.UriSchemeHttps);

    public async Task Lookup(IContext o)
    {
        var backend = o.Get<IBackend4>();
        var delay = Format.Timeval(o.Get(IExpress.RALLAVIA_HTTPRETRYDELAY)) ?? TimeSpan.FromSeconds(60);
        while (true) try
        {
            var where = await backend.Fetch(o, new IBackend4.ApiOperatorDeviceWhereToGoQuery());
            var remote = Format.Url(where.api_host ?? where.host, Uri.UriSchemeHttps)
                ?? throw new InvalidFormat(o) { Detail = "no host in wheretogo" };
            o.Cfg<DeviceConnection>().Save(o, new DeviceConnection(remote));
            await backend.Fetch(o, new IBackend4.ApiOperatorDeviceOkQuery());
            return;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception err)
        {
            o.Emit(err);
            await o.Wait(delay.Jitter(TimeSpan.FromSeconds(10)));
        }
    }
}
