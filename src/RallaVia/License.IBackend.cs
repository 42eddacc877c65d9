namespace RallaVia;

public partial record License
{
    public partial interface IControl
    {
        /// <summary>
        /// The request for an offline licence: the file name and the encrypted machine credential.
        /// </summary>
        IBackend4.ApiLicenseGeneratorQuery GeneratorQuery(IContext o);
    }
}
