// 替身：代替 Windows DPAPI（System.Security.Cryptography.ProtectedData），仅供非 Windows 下的测试编译使用。
// 只含 LoginHistoryService 调用的成员；用当前用户名和 entropy 派生的密钥做 AES-GCM 加密，
// entropy 不同或数据被改动时 Unprotect 抛出 CryptographicException。Windows 客户端使用真正的 DPAPI。
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        /// The scope argument is ignored, and the enum has only CurrentUser, unlike the real
        /// DataProtectionScope, which also offers LocalMachine.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            var nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("数据长度无效");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }

        private static byte[] DeriveKey(byte[]? entropy)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(Environment.UserName), 32, entropy ?? Array.Empty<byte>());
        }
    }
}
