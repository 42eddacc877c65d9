using Google.Protobuf;
using Scms.Proto.Backend.V3;

namespace RallaVia.Repository;

/// <summary>
/// The OTA repository: the patch script of an OTA task, fetched from the task's url, and the
/// packages it names, downloaded by File under Home(OTA).
/// </summary>
record OTA : IRepo.OTA, IComponent
{
    DirectoryInfo home = null!;

    /// <summary>
    /// Home(OTA) is the folder PatchV3.Cleanup deletes once a patch is done.
    /// </summary>
    public void Setup(IExpress app) => home = app.Home(IExpress.OTA);

    public async Task<EdgeDevPatch> Fetch(IContext o, IBackend4.ApiV3MQTTDevTask job)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, o.Service<IRepo.Media>().Url(o, job.url));
        message.Options.Set(HTTP.IFetch.Job, "QueryPatch");

        using var result = await o.Get<HTTP.IFetch>().Fetch(o, message);
        // The body is read before the status check so the server's error text ends up in Detail.
        var content = await result.Content.ReadAsStringAsync(o.Cancellation());
        if (!result.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)result.StatusCode, nameof(OperationFailed)) { Detail = content };
        try
        {
            return JsonParser.Default.Parse<EdgeDevPatch>(content);
        }
        catch (InvalidProtocolBufferException e)
        {
            // A protobuf parse failure becomes 400.
            throw new InvalidFormat(o, 400, null, e) { Detail = "fail to parse patch script" };
        }
    }

    public IFile Find(IContext o, EdgeDevPatchRecord record)
    {
        var url = o.Service<IRepo.Media>().Url(o, record.Url);
        // The local name is the URL's last path segment. Packages with the same file name map to
        // the same file under home.
        return new File(home, new IRepo.Media.Transfer(Path.GetFileName(url.AbsolutePath), url)
        {
            ContentSize = record.FileSize > 0 ? record.FileSize : null,
        });
    }

    public IFile Find(IContext o, string url)
    {
        var uri = o.Service<IRepo.Media>().Url(o, url);
        return new File(home, new IRepo.Media.Transfer(Path.GetFileName(uri.AbsolutePath), uri));
    }
}
