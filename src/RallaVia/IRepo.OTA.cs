namespace RallaVia;

public partial interface IRepo
{
    /// <summary>
    /// Update packages: the patch script of an OTA task and the files it names.
    /// </summary>
    public interface OTA
    {
        Task<Scms.Proto.Backend.V3.EdgeDevPatch> Fetch(IContext o, IBackend4.ApiV3MQTTDevTask job);
        IFile Find(IContext o, Scms.Proto.Backend.V3.EdgeDevPatchRecord record);
        IFile Find(IContext o, string url);
    }
}
