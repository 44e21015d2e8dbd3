/*
 * Provides AES-CBC encryption and decryption of strings with a fixed key and IV, exchanging
 * ciphertext as Base64. It also computes a Base64 SHA-256 hash, which request authentication uses.
 */
using System.Security.Cryptography;
using System.Text;

namespace Service.Util;

public static class Cryptography {

  private static readonly byte[] _iv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER00");
  private static readonly byte[] _key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_0000000000000000");

  public static string Encrypt(string plaintext) {
    using var aesAlg = Aes.Create();
    aesAlg.Key = _key;
    aesAlg.IV = _iv;
    aesAlg.Mode = CipherMode.CBC;
    var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

    byte[] encryptedBytes;
    using (var msEncrypt = new MemoryStream()) {
      using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        csEncrypt.Write(plainBytes, 0, plainBytes.Length);
      }

      // The CryptoStream must be disposed before ToArray so the final padded block is written into
      // the memory stream.
      encryptedBytes = msEncrypt.ToArray();
    }

    return Convert.ToBase64String(encryptedBytes);
  }

  public static string Decrypt(string ciphertext) {
    using var aesAlg = Aes.Create();
    aesAlg.Key = _key;
    aesAlg.IV = _iv;
    aesAlg.Mode = CipherMode.CBC;
    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

    byte[] plainBytes;
    // Input that is not valid Base64 throws FormatException before any decryption takes place.
    using (var msDecrypt = new MemoryStream(Convert.FromBase64String(ciphertext)))
    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
      using (var msDecrypted = new MemoryStream()) {
        csDecrypt.CopyTo(msDecrypted);
        plainBytes = msDecrypted.ToArray();
      }
    }

    return Encoding.UTF8.GetString(plainBytes);
  }

  public static string Hash(string value) {
    // SHA-256 yields 32 bytes, which Base64 turns into a 44-character string.
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
    return Convert.ToBase64String(hash);
  }
}
