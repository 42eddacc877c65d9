namespace RallaVia;

/// <summary>
/// The cloud lookup (Release and Private modes): the device shows its lookup code, the cloud
/// assigns it, and wheretogo then gives the device its CMS address.
/// </summary>
public interface ILookup
{
    /// <summary>
    /// What the device tells the lookup server about itself.
    /// </summary>
    public record Cert(int device_type, string device_id);

    /// <summary>
    /// The address a phone opens to assign the device, on site or on the lookup server.
    /// </summary>
    Task<string> LookupCode(IContext o);
    Task<string> LookupCode(IContext o, Uri? site);
    /// <summary>
    /// The lookup server of a private cloud; null for the public one.
    /// </summary>
    void Set(IContext o, Uri? site);
    /// <summary>
    /// Asks wheretogo until the cloud has assigned the device, then saves its CMS address as the
    /// DeviceConnection and confirms with ok.
    /// </summary>
    Task Lookup(IContext o);
    Task<Cert> LookupCert(IContext o);
    Task<Uri> LookupUri(IContext o);
}
