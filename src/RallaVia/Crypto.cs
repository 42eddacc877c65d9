namespace RallaVia;

/// <summary>
/// The ciphers: service Crypto.ISymmetric makes one for a key, and each protocol key has its own
/// service Crypto.ISymmetric&lt;K&gt;. Cipher text is base64.
/// </summary>
public interface Crypto
{
    public interface ISymmetric
    {
        ISymmetric<K> Symmetric<K>(K key);
    }

    public interface ISymmetric<K>
    {
        string Encrypt(string text);
        string Decrypt(string text);
    }

    public interface IKeyedHash<K>
    {
        string Sum(string text);
    }

    /// <summary>
    /// The protocol keys: AES, keyed from the app variable RALLAVIA_&lt;name&gt; (base64 key).
    /// </summary>
    public record APIV3EDGEREG;
    public record LOOKUPWHERETOGO;
    public record APIV5EISUPDATE;

    /// <summary>
    /// The licence file key: it is not in the tree, so its slot refuses.
    /// </summary>
    public record LICENSEFILE;

    /// <summary>
    /// DPAPI in the LocalMachine scope (Windows), with Entropy as the extra entropy.
    /// </summary>
    public record WIN64DPAPILM(string Entropy);
}

/// <summary>
/// A cipher for a value kept at rest on this machine (service IPassedKey&lt;K&gt;).
/// </summary>
public interface IPassedKey<K> : Crypto.ISymmetric<K> { }

public record MQTTPASSWORD;
