/*
 * Reads a license XML file, takes the text of the first "podpis" element, decrypts it with
 * Cryptography.Decrypt and deserializes the result as a LicenseObject. The path is checked at
 * construction, so a missing file throws FileNotFoundException before GetLicense is ever called.
 */
using System.Text.Json;
using System.Xml;
using Service.Util;

namespace Service.License
{
    public class LicenseReader(string path)
    {
        private readonly string _path = InitialisePath(path);

        private const string SignatureTagName = "podpis";

        public LicenseObject GetLicense()
        {
            XmlDocument doc = new();
            doc.Load(_path);

            // Only the first matching element is read; a missing element and empty text both
            // throw.
            var encrypted = doc.GetElementsByTagName(SignatureTagName)[0]?.InnerText;
            if (string.IsNullOrEmpty(encrypted))
            {
                throw new Exception("License signature is invalid");
            }
            var json = Cryptography.Decrypt(encrypted);

            return JsonSerializer.Deserialize<LicenseObject>(json) ?? throw new Exception("Cannot parse license file");
        }

        private static string InitialisePath(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException($"License not found in {path}!");
            }
            try
            {
                // GetFullPath can throw on a malformed path, and in that case the path is kept as
                // given.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }
    }
}
