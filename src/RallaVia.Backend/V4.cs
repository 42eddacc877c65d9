/*
 * Sends the device's requests to remote HTTP services: operator assignment, license generation,
 * EIS key lookup and update, edge registration, device status, resource property data, task
 * progress and file uploads. Each call resolves its services from the IContext, builds the URI
 * with UriBuilder, sends an HttpRequestMessage through HTTP.IFetch and reads the body before
 * checking the status, so the body can go into the thrown OperationFailed. JSON replies are parsed
 * with JSON.TEXT, and most also require a payload status of 1. The edge calls take their base URL,
 * device id and access code from Connection, so registration has to succeed and be stored in
 * configuration before the other edge calls can authenticate. The only shared state is the
 * Synchronizer, which runs resource property posts one at a time.
 */
namespace RallaVia.Backend;

//! the implements on ignition version is 4 for about appshell to cloud api

using System.Net;
using System.Net.WebSockets;

/// <summary>
/// The attribute makes any reference to V4 raise a compiler warning; it does not change runtime
/// behaviour.
/// </summary>
[Obsolete]
internal record V4 : IBackend4
{
    /// <summary>
    /// There is one semaphore per V4 instance, and only the resource property fetch goes through
    /// it. Posts of that kind from the same instance queue behind each other, while every other
    /// call runs without gating.
    /// </summary>
    readonly Synchronizer Synchronize = new();

    #region NWJS BACKEND APIS
    /// <summary>
    /// This method causes the operator to should get signage assign from cloud right now
    /// or operator will get assign at next time it!s being calling.
    /// </summary>
    /// <remarks>
    /// this implementation will reply without giant task completion,
    /// it's on best effort basis only!
    /// </remarks>
    public async Task<IBackend4.ApiOperatorDeviceWhereToGoReply>
        Fetch(IContext o, IBackend4.ApiOperatorDeviceWhereToGoQuery query)
    {
        // The symmetric key is looked up by its marker type, and its Encrypt output becomes the
        // token field, which is the ciphertext of a JSON object holding only device_id.
        var sec = o.Get<Crypto.ISymmetric<Crypto.LOOKUPWHERETOGO>>();
        var lookup = o.Service<ILookup>();
        var http = o.Service<HTTP.IFetch>();
        // The certificate and the instance URI both come from ILookup and are awaited one after
        // the other; the certificate supplies device_type and device_id for the body.
        var cert = await lookup.LookupCert(o);
        var inst = await lookup.LookupUri(o);
        // Scheme, host and port come from the looked-up instance URI, and its path is replaced by
        // the fixed endpoint path.
        var api = new UriBuilder(inst) { Path = "/api/operator/device/wheretogo" };
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                device_type = cert.device_type,
                token = sec.Encrypt(JSON.Into(new
                {
                    cert.device_id,
                }, JSON.TEXT))
            }),
        };
        // Labels the request with a job name through HttpRequestMessage.Options, where the IFetch
        // implementation can read it.
        req.Options.Set(HTTP.IFetch.Job, "ApiOperatorDeviceWhereToGo");
        using var res = await http.Fetch(o, req);
        // The body is read as text before the status check so that a failed response can carry it
        // as Detail.
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin };
        var json =
            JSON.Into<IBackend4.ApiOperatorDeviceWhereToGoReply>(bin, JSON.TEXT)
            ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" }
            ;
        // A 2xx response alone is not success; the payload status must be exactly 1. For example,
        // status 0 with error_code 12 and error_message "busy" throws with Detail "12 busy".
        if (1 != json.status)
            throw new OperationFailed(o) { Detail = $"{json.error_code} {json.error_message}" };
        return json;
    }

    /// <summary>
    /// This method causes the operator to should get assign from cloud right now
    /// or operator will get assign at next time it!s being calling.
    /// </summary>
    /// <remarks>
    /// this implementation will reply without giant task completion,
    /// it's on best effort basis only!
    /// </remarks>
    public async Task<IBackend4.ApiOperatorDeviceOkReply>
        Fetch(IContext o, IBackend4.ApiOperatorDeviceOkQuery query)
    {
        // Uses the same key marker and the same token shape as the where-to-go call; only the
        // path, job name and reply type differ.
        var sec = o.Get<Crypto.ISymmetric<Crypto.LOOKUPWHERETOGO>>();
        var lookup = o.Service<ILookup>();
        var http = o.Service<HTTP.IFetch>();
        var cert = await lookup.LookupCert(o);
        var inst = await lookup.LookupUri(o);
        var api = new UriBuilder(inst) { Path = "/api/operator/device/ok" };
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                device_type = cert.device_type,
                token = sec.Encrypt(JSON.Into(new
                {
                    cert.device_id,
                }, JSON.TEXT))
            }),
        };
        req.Options.Set(HTTP.IFetch.Job, "ApiOperatorDeviceOk");
        using var res = await http.Fetch(o, req);
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin };
        var json =
            JSON.Into<IBackend4.ApiOperatorDeviceOkReply>(bin, JSON.TEXT)
            ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" }
            ;
        if (1 != json.status)
            throw new OperationFailed(o) { Detail = $"{json.error_code} {json.error_message}" };
        return json;
    }
    #endregion
    #region LICENSING SERVER
    /// <summary>
    /// generate license key
    /// </summary>
    public async Task<IBackend4.ApiLicenseGeneratorReply>
        Fetch(IContext o, IBackend4.ApiLicenseGeneratorQuery query)
    {
        var http = o.Service<HTTP.IFetch>();
        // The license server base address comes from the RALLAVIA_LICSRVURL variable, not from the
        // cloud lookup used by the calls above.
        var host = o.Get(Variable.RALLAVIA_LICSRVURL);
        // Parsing an empty string yields an empty collection whose ToString URL-encodes the pairs;
        // a serialnumber "A 1" and product "P" become "serialnumber=A+1&product=P".
        var args = System.Web.HttpUtility.ParseQueryString("");
        args.Add("serialnumber", query.serialnumber);
        args.Add("product", query.product);
        var api = new UriBuilder(host)
        {
            Path = "license/generator",
            Query = args.ToString(),
        };
        var form = new MultipartFormDataContent();
        // The credential arrives base64 encoded, and invalid base64 throws FormatException before
        // any request is sent.
        var part = new ByteArrayContent(Convert.FromBase64String(query.credential));
        part.Headers.Add("Content-Type", "text/plain");
        // The decoded credential is posted as the multipart field "file", with query.name as its
        // file name.
        form.Add(part, "file", query.name);
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Content = form,
        };
        using var res = await http.Fetch(o, req);
        // The body is read as bytes because a successful reply is the license file itself, not
        // text.
        var bin = await res.Content.ReadAsByteArrayAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = Format.UTF8(bin) };
        // if response is json it must be error, otherwise it will be license file
        if ("application/json" == res.Content.Headers.ContentType?.MediaType)
        {
            // A JSON body counts as an error even with a 2xx status, so the parsed description is
            // always thrown and never returned.
            var json = JSON.Into<IBackend4.ApiLicenseGeneratorReply>(Format.UTF8(bin), JSON.TEXT)
                ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" };
            throw new OperationFailed(o) { Detail = json.description };
        }
        // Any non-JSON success body is handed back untouched as the license payload.
        return new() { payload = bin };
    }
    /// <summary>
    /// generate eis key
    /// </summary>
    public async Task<IBackend4.ApiV5eisInfoReply>
        Fetch(IContext o, IBackend4.ApiV5eisInfoQuery query)
    {
        var http = o.Service<HTTP.IFetch>();
        // Both EIS calls use the configured cloud management service; if it is missing, they throw
        // NotFound before building any request.
        var cloud = o.Cfg<IManagement.CloudService>().Find(o) ?? throw
            new NotFound(o) { Detail = "no cloud management service url" };
        var api = new UriBuilder(cloud.Remote)
        { Path = "/api/eis/info" };
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Content = System.Net.Http.Json.JsonContent.Create(
            new { query.device_id }
            ),
        };
        req.Options.Set(HTTP.IFetch.Job, "ApiV5eisInfo");
        using var res = await http.Fetch(o, req);
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin };
        var json =
            JSON.Into<IBackend4.ApiV5eisInfoReply>(bin, JSON.TEXT)
            ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" };
        // The error code is wrapped in parentheses here, so code 7 with message "denied" gives
        // Detail "(7) denied".
        if (1 != json.status)
            throw new OperationFailed(o) { Detail = $"({json.error_code}) {json.error_message}" };
        return json;
    }
    /// <summary>
    /// update eis key
    /// </summary>
    public async Task<IBackend4.ApiV5eisUpdateReply>
        Fetch(IContext o, IBackend4.ApiV5eisUpdateQuery query)
    {
        // The update call uses its own key marker, separate from the operator calls.
        var sec = o.Get<Crypto.ISymmetric<Crypto.APIV5EISUPDATE>>();
        var http = o.Service<HTTP.IFetch>();
        var cloud = o.Cfg<IManagement.CloudService>().Find(o) ?? throw
            new NotFound(o) { Detail = "no cloud management service url" };
        var api = new UriBuilder(cloud.Remote)
        { Path = "/api/eis/update" };
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                query.registerkey,
                query.store_id,
                query.device_id,
                //! json follow the license spec version 4.0, spec no such _id_ for license, fuck it!
                license_content = sec.Encrypt(
                JSON.Into(query.license_content, JSON.TEXT)),
            }),
        };
        req.Options.Set(HTTP.IFetch.Job, "ApiV5eisUpdate");
        using var res = await http.Fetch(o, req);
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin };
        var json =
            JSON.Into<IBackend4.ApiV5eisUpdateReply>(bin, JSON.TEXT)
            ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" };
        if (1 != json.status)
            throw new OperationFailed(o) { Detail = $"({json.error_code}) {json.error_message}" };
        return json;
    }
    #endregion
    #region DEVICE CONNECTION APIS
    /// <summary>
    /// register to cloud get access code for communication context
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeRegistration>
        Fetch(IContext o, IBackend4.ApiV3EdgeRegisterQueryCert query)
    {
        // The whole certificate query is serialized with default System.Text.Json options (not
        // JSON.TEXT) and encrypted, and the result is passed with the plain name to the raw
        // registration overload below.
        var crypt = o.Get<Crypto.ISymmetric<Crypto.APIV3EDGEREG>>();
        var reply = await Fetch(o, new IBackend4.ApiV3EdgeRegisterQuery(){
            name = query.name,
            data = crypt.Encrypt(System.Text.Json.JsonSerializer.Serialize(query)),
        });
        // When the reply carries mqtt_conf, it is wrapped together with that configuration.
        // Otherwise the reply itself is returned, so ApiV3EdgeRegisterReply has to be convertible
        // to ApiV3EdgeRegistration.
        return reply.mqtt_conf != null
            ? new IBackend4.ApiV3EdgeRegistration(reply, reply.mqtt_conf)
            : reply;
    }
    /// <summary>
    /// register to cloud get access code for communication context
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeRegisterReply>
        Fetch(IContext o, IBackend4.ApiV3EdgeRegisterQuery query)
    {
        var http = o.Service<HTTP.IFetch>();
        // Registration needs only the server URL from Connection; the access code may still be
        // empty at this point.
        var conn = Connection(o);
        var args = System.Web.HttpUtility.ParseQueryString("");
        // Name and encrypted data travel in the query string and are URL-encoded by the
        // collection; the POST has no body.
        args.Add("name", query.name);
        args.Add("data", query.data);
        var api = new UriBuilder(conn.Url)
        {
            Path = "/api/v3/edge/register",
            Query = args.ToString(),
        };
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
        };
        // Asks IFetch for a five-second retry delay on this request.
        req.Options.Set(HTTP.IFetch.Retrydelay, TimeSpan.FromSeconds(5));
        req.Options.Set(HTTP.IFetch.Job, "ApiV3EdgeRegister");
        using var res = await http.Fetch(o, req);
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        // A 409 first emits RegistrationOccupied and then still falls through to the failure check
        // below, so the caller also gets an OperationFailed carrying status 409.
        if (HttpStatusCode.Conflict == res.StatusCode) 
        {
            // coz, probably the host state was refresh
            // it should be approprated clear our sync line context
            // to make the device reload again with full status...
            o.Emit(new RegistrationOccupied());
        }
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin };
        // Unlike the operator and EIS calls, no payload status is checked here; any body that
        // parses is returned.
        return
            JSON.Into<IBackend4.ApiV3EdgeRegisterReply>(bin, JSON.TEXT)
            ?? throw new InvalidFormat(o) { Detail = "fail to parse body as json" };
    }
    /// <summary>
    /// lookup device status information on cloud such as pause, resume, replaced etc.
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeDevReply>
        Fetch(IContext o, IBackend4.ApiV3EdgeDevQuery query)
    {
        var http = o.Service<HTTP.IFetch>();
        // A null query produces a PATCH without a body, which still asks for status.
        var content = query != null ? System.Net.Http.Json.JsonContent.Create(query, options: JSON.TEXT) : null;
        var conn = Connection(o);
        // WHEN REGISTRATION STILL POSTPONE DEVICE SHOULD NEVER ASK FOR A STATUS
        if (string.IsNullOrEmpty(conn.access_code))
            return new IBackend4.ApiV3EdgeDevReply();
        var args = System.Web.HttpUtility.ParseQueryString("");
        // The display name comes from the configured client name and is empty if no device
        // information is stored.
        args.Add("display_name", System.Net.WebUtility.UrlEncode(conn.device_name));
        // The path uses the device id from the stored registration reply.
        var api = new UriBuilder(conn.Url)
        {
            Path = "/api/v3/edge/dev/" + conn.device_id,
            Query = args.ToString(),
        };
        using var req = new HttpRequestMessage
        {
            Content = content,
            Method = HttpMethod.Patch,
            RequestUri = api.Uri,
        };
        // The access code from registration authenticates every edge call after registration.
        req.Headers.Add("access-code", conn.access_code);
        using var res = await http.Fetch(o, req);
        var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin, Instance = api.Path };
        // A 204 passes the success check, so it is handled here and returns an empty reply instead
        // of parsing an empty body.
        if (HttpStatusCode.NoContent == res.StatusCode)
        {
            // no new information to request
            return new IBackend4.ApiV3EdgeDevReply();
        }
        var ans = JSON.Into<IBackend4.ApiV3EdgeDevReply>(bin, JSON.TEXT);
        if (ans is null)
            throw new InvalidFormat(o, 502) { Detail = "unable to parse body as json" };
        return ans;
    }
    /// <summary>
    /// update or create new signage resource property data
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeDevSrpReply>
        Fetch(IContext o, IBackend4.ApiV3EdgeDevSrpQuery query)
    {
        // The content is created once, outside the lock, and is disposed when the method returns
        // after the locked send has finished.
        using var content = System.Net.Http.Json.JsonContent.Create(query, options: JSON.TEXT);
        var http = o.Service<HTTP.IFetch>();
        var conn = Connection(o);
        var api = new UriBuilder(conn.Url)
        { Path = $"/api/v3/edge/dev/{conn.device_id}/srp/{query.srp_name}" };
        using var req = new HttpRequestMessage()
        {
            Content = content,
            Method = HttpMethod.Post,
            RequestUri = api.Uri,
            Headers = { { "access-code", conn.access_code } },
        };
        // Only sending and reading run under the semaphore. Concurrent updates wait their turn,
        // and the wait is cancelled with the context's token.
        return await Synchronize.Invoke(o, async () =>
        {
            using var res = await http.Fetch(o, req);
            var bin = await res.Content.ReadAsStringAsync(o.Cancellation());
            if (!res.IsSuccessStatusCode)
                throw new OperationFailed(o, (int)res.StatusCode) { Detail = bin, Instance = api.Path };
            // On success the body is read but ignored, and an empty reply is returned.
            return new IBackend4.ApiV3EdgeDevSrpReply();
        });
    }
    /// <summary>
    /// update or create new device task
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeDevTaskReply>
        Fetch(IContext o, IBackend4.ApiV3EdgeDevTaskQuery query)
    {
        var http = o.Service<HTTP.IFetch>();
        var conn = Connection(o);
        var args = System.Web.HttpUtility.ParseQueryString("");
        // The counts and the note are added only when they are set, while status_id is always
        // sent; a task with only status_id 3 yields "status_id=3&display_name=...".
        if(query.total_count is not null)
            args.Add("total_count", query.total_count.ToString());
        if(query.downloaded_count is not null)
            args.Add("downloaded_count", query.downloaded_count.ToString());
        if (query.note is not null)
            args.Add("note", query.note);
        args.Add("status_id", query.status_id.ToString());
        args.Add("display_name", System.Net.WebUtility.UrlEncode(conn.device_name));
        var api = new UriBuilder(conn.Url)
        {
            Path = $"/api/v3/edge/devtask/{query.task_id}",
            Query = args.ToString(),
        };
        // The PUT carries all data in the query string and has no body.
        using var req = new HttpRequestMessage()
        {
            Method = HttpMethod.Put,
            RequestUri = api.Uri,
            Headers = { { "access-code", conn.access_code }, },
        };
        using var res = await http.Fetch(o, req);
        // The body is read only on failure, to put it into Detail.
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = await res.Content.ReadAsStringAsync(o.Cancellation()), Instance = api.Path };
        return new();
    }
    /// <summary>
    /// upload screen shot image
    /// </summary>
    public async Task<IBackend4.ApiV3EdgeDevUploadReply>
        Fetch(IContext o, IBackend4.ApiV3EdgeDevUploadQuery query)
    {
        HTTP.IFetch http = o.Service<HTTP.IFetch>();
        var conn = Connection(o);
        var args = System.Web.HttpUtility.ParseQueryString("");
        args.Add("display_name", System.Net.WebUtility.UrlEncode(conn.device_name));
        args.Add("filename", query.filename);
        var api = new UriBuilder(conn.Url)
        {
            Path = "/api/v3/edge/dev/" + conn.device_id + "/upload",
            Query = args.ToString(),
        };
        using var form = new MultipartFormDataContent();
        // The caller's stream is wrapped without copying; disposing the form at the end of the
        // method also disposes that StreamContent and the stream it wraps.
        var part = new StreamContent(query.Content);
        // query.type becomes the part's media type, and a malformed value throws from the header
        // constructor before the request is sent.
        part.Headers.ContentType = new(query.type);
        form.Add(part, "file", query.filename);
        using var req = new HttpRequestMessage()
        {
            Content = form,
            Method = HttpMethod.Put,
            RequestUri = api.Uri,
            Headers = { { "access-code", conn.access_code }, },
        };
        using var res = await http.Fetch(o, req);
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = await res.Content.ReadAsStringAsync(o.Cancellation()), Instance = api.Path };
        return new();
    }
    #endregion
    #region EDGE CHANNEL APIS
    /// <summary>
    /// specific to NWJS
    /// </summary>
    record Synchronizer
    {
        /// <summary>
        /// The initial and maximum counts of 1 let exactly one invocation run at a time.
        /// </summary>
        readonly SemaphoreSlim Lock = new(1, 1);

        public async Task<V> Invoke<V>(IContext o, Func<Task<V>> cb)
        {
            // The wait sits outside the try, so a cancelled wait never reaches the Release and
            // cannot over-release the semaphore.
            await Lock.WaitAsync(o.Cancellation());
            try
            {
                return await cb();
            }
            finally
            {
                // The release runs even when the callback throws, so a failed post does not block
                // later ones.
                Lock.Release();
            }
        }
    }
    /// <summary>
    /// need register first to obtain the access-code
    /// </summary>
    static IBackend4.ApiV3EdgeConnection Connection(IContext o)
    {
        // Registration, server and device information are read from configuration on every call
        // and never cached, so a new registration takes effect on the next request.
        var reply = o.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(o);
        var server = o.Cfg<DeviceConnection>().Find(o);
        var device = o.Cfg<DeviceInformation>().Find(o);
        // Only the server URL is required. A missing registration or missing device information
        // leaves access_code, device_id or device_name empty; an empty access code makes the
        // status fetch return an empty reply.
        if (server?.RemoteUrl is null)
            throw new NotFound(o) { Detail = "server url is not found" };
        return new(server.RemoteUrl)
        {
            access_code = reply?.access_code ?? string.Empty,
            device_id = reply?.id.ToString() ?? string.Empty,
            device_name = device?.ClientName ?? string.Empty,
        };
    }
    /// <summary>
    /// Registers nothing on the app; the calls above are outbound only.
    /// </summary>
    public void Setup(IExpress app)
    {

    }
    #endregion
}
