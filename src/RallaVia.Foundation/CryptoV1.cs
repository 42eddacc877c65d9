using System;
using System.Security.Cryptography;
using System.Text;

namespace RallaVia.Foundation;

/// <summary>
/// Makes the ciphers: DPAPI for a WIN64DPAPILM key, a refusal for LICENSEFILE (its key is not
/// here), AES keyed from the app variable RALLAVIA_&lt;K&gt; for any other key.
/// </summary>
record CryptoV1(IContext App) : Crypto.ISymmetric
{
    public Crypto.ISymmetric<K> Symmetric<K>(K key) => key switch
    {
        Crypto.WIN64DPAPILM dpapi => new DPAPI<K>(dpapi.Entropy),
        Crypto.LICENSEFILE => new Refused<K>(App),
        _ => new AES<K>(App, new Variable($"RALLAVIA_{typeof(K).Name}")),
    };

    /// <summary>
    /// AES-CBC with a random IV put before the cipher text; the key is read on each use, so a
    /// variable set after the start counts.
    /// </summary>
    public record AES<K>(IContext App, Variable Key) : Crypto.ISymmetric<K>
    {
        Aes Load()
        {
            var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(App.Get(Key) ?? throw new NotAvailable(App) { Detail = $"{Key} is not set" });
            return aes;
        }

        public string Encrypt(string text)
        {
            using var aes = Load();
            var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. data]);
        }

        public string Decrypt(string text)
        {
            using var aes = Load();
            var data = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }

    /// <summary>
    /// Windows DPAPI, LocalMachine scope. An empty text stays empty, so an unset value reads back
    /// as unset.
    /// </summary>
    public record DPAPI<K>(string Entropy) : IPassedKey<K>
    {
        public string Encrypt(string text)
            => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(Entropy), DataProtectionScope.LocalMachine));

        public string Decrypt(string text)
            => text.Length == 0 ? text : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(Entropy), DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// A slot whose key is not in the tree: every use fails.
    /// </summary>
    public record Refused<K>(IContext App) : Crypto.ISymmetric<K>, Crypto.IKeyedHash<K>
    {
        public string Encrypt(string text) => throw Fail();

        public string Decrypt(string text) => throw Fail();

        public string Sum(string text) => throw Fail();

        NotAvailable Fail() => new(App) { Detail = $"there is no {typeof(K).Name} key" };
    }
}
