// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into
// RemoteVault.Core only when it is not built on Windows, where DPAPI does not exist.
// It encrypts for real: AES-GCM under a random 256-bit key made on first use and kept in
// the user's own folder (one key per scope); the optional entropy is bound in as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[userData.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(GetKey(scope), TagSize))
        {
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        }

        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is invalid.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    private static byte[] GetKey(DataProtectionScope scope)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".dataprotection");
        var keyPath = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        lock (KeyLock)
        {
            if (File.Exists(keyPath))
            {
                return File.ReadAllBytes(keyPath);
            }

            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(keyPath, key);
            return key;
        }
    }
}
