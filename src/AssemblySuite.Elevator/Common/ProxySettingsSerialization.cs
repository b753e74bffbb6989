using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// The serialized form is Base64 of JSON, so it has no spaces, quotes or '&lt;' and stays one
    /// command-line token and fits between the XML tags of the customizing file. The encrypted
    /// form is Base64 of the serialized form encrypted with AES (Constants' key and IV).
    /// </summary>
    public static class ProxySettingsSerialization
    {
        public static string Serialize(ProxySettings proxySettings)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(proxySettings)));
        }

        public static string SerializeEncrypted(ProxySettings proxySettings)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Constants.ProxyEncryptionKey, Constants.ProxyEncryptionIV))
            {
                var bytes = Encoding.UTF8.GetBytes(Serialize(proxySettings));
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// False, with proxySettings null, when the value can't be read.
        /// </summary>
        public static bool Deserialize(string serialized, out ProxySettings proxySettings)
        {
            try
            {
                proxySettings = JsonConvert.DeserializeObject<ProxySettings>(Encoding.UTF8.GetString(Convert.FromBase64String(serialized)));
            }
            catch (Exception)
            {
                proxySettings = null;
            }

            return proxySettings != null;
        }

        public static bool DeserializeEncrypted(string encrypted, out ProxySettings proxySettings)
        {
            try
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(Constants.ProxyEncryptionKey, Constants.ProxyEncryptionIV))
                using (var stream = new CryptoStream(new MemoryStream(Convert.FromBase64String(encrypted)), decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return Deserialize(reader.ReadToEnd(), out proxySettings);
                }
            }
            catch (Exception)
            {
                proxySettings = null;
                return false;
            }
        }
    }
}
