// Stands in for Windows DPAPI in the LocalMachine scope (ProtectedData, Windows only), behind the
// services Crypto.ISymmetric (WIN64DPAPILM keys) and IPassedKey<K>: AES under a machine key made
// once per process, so what a run encrypts it can decrypt. Register it after Foundation.Component:
//   app.Service<Crypto.ISymmetric>(new LocalMachine(app));
//   app.Service<IPassedKey<MQTTPASSWORD>>(new LocalMachine.Cipher<MQTTPASSWORD>(nameof(MQTTPASSWORD)));
using System.Security.Cryptography;
using System.Text;

namespace RallaVia.Stubs;

public record LocalMachine(IContext App) : Crypto.ISymmetric
{
    static readonly byte[] Machine = RandomNumberGenerator.GetBytes(32);

    public Crypto.ISymmetric<K> Symmetric<K>(K key) => key is Crypto.WIN64DPAPILM dpapi
        ? new Cipher<K>(dpapi.Entropy)
        : throw new NotSupported(App) { Detail = $"DPAPI has no {typeof(K).Name} key" };

    /// <summary>
    /// An empty text stays empty, as with DPAPI in Foundation.
    /// </summary>
    public record Cipher<K>(string Entropy) : IPassedKey<K>
    {
        Aes Load()
        {
            var aes = Aes.Create();
            aes.Key = HMACSHA256.HashData(Machine, Encoding.UTF8.GetBytes(Entropy));
            return aes;
        }

        public string Encrypt(string text)
        {
            using var aes = Load();
            return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)]);
        }

        public string Decrypt(string text)
        {
            if (text.Length == 0)
                return text;
            using var aes = Load();
            var data = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
