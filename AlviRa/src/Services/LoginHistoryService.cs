/*
 * Keeps up to 20 remembered logins, newest first, as indented JSON in a file under the user's
 * roaming application-data folder. Each password is encrypted with Windows data protection for the
 * current user and stored as Base64. SaveRecord and DeleteRecord read the list with throwOnError
 * set, change it and rewrite the whole file, so an unreadable file makes them throw instead of
 * overwriting it. FindByUsername and GetDecryptedPassword serve lookups. Decryption only works
 * under the same user account and with the same Entropy bytes used when saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlviRa.Services
{
    public class LoginRecord
    {
        public string Username { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string LastLoginTime { get; set; } = "";
    }

    public class LoginHistoryService
    {
        private readonly string _historyFile;
        /// <summary>
        /// Extra input mixed into both Protect and Unprotect. Changing it makes every stored
        /// password fail to decrypt, and GetDecryptedPassword then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LOGIN_ENTROPY_PLACEHOLDER");

        public LoginHistoryService()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Alvira");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            _historyFile = Path.Combine(appDataPath, "login_history.json");
        }

        public List<LoginRecord> GetRecords(bool throwOnError = false)
        {
            if (!File.Exists(_historyFile))
                return new List<LoginRecord>();
            try
            {
                var json = File.ReadAllText(_historyFile);
                return JsonSerializer.Deserialize<List<LoginRecord>>(json) ?? new List<LoginRecord>();
            }
            catch when (!throwOnError) { return new List<LoginRecord>(); }
        }

        /// <summary>
        /// Uses the lenient read, so an unreadable file just gives null. The match is exact and
        /// case-sensitive, and the first record with that name is returned.
        /// </summary>
        public LoginRecord? FindByUsername(string username)
        {
            return GetRecords().Find(r => r.Username == username);
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, such as bad Base64 or data encrypted
        /// under another user account or with different entropy.
        /// </summary>
        public string? GetDecryptedPassword(LoginRecord record)
        {
            try
            {
                var encryptedBytes = Convert.FromBase64String(record.EncryptedPassword);
                var passwordBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(passwordBytes);
            }
            catch { return null; }
        }

        public void SaveRecord(string username, string password)
        {
            // 记录文件读取失败时抛出异常，不覆盖原有记录
            var records = GetRecords(true);
            var existing = records.Find(r => r.Username == username);

            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var encryptedBytes = ProtectedData.Protect(passwordBytes, Entropy, DataProtectionScope.CurrentUser);
            var encryptedBase64 = Convert.ToBase64String(encryptedBytes);

            // A known user is updated in place and moved to the front, so saving that name adds no
            // second record and the order follows the last save.
            if (existing != null)
            {
                existing.EncryptedPassword = encryptedBase64;
                existing.LastLoginTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                records.Remove(existing);
                records.Insert(0, existing);
            }
            else
            {
                records.Insert(0, new LoginRecord
                {
                    Username = username,
                    EncryptedPassword = encryptedBase64,
                    LastLoginTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }

            // 最多保留 20 条
            if (records.Count > 20)
                records = records.GetRange(0, 20);

            // Trimming happens before writing, so a 21st distinct user pushes the least recently
            // saved one off the end.
            var json = JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_historyFile, json);
        }

        /// <summary>
        /// Removes every record with that name, not just the first, and rewrites the file even when
        /// nothing matched; a missing file ends up written as an empty JSON array.
        /// </summary>
        public void DeleteRecord(string username)
        {
            var records = GetRecords(true);
            records.RemoveAll(r => r.Username == username);
            var json = JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_historyFile, json);
        }

        public void ClearRecords()
        {
            if (File.Exists(_historyFile))
                File.Delete(_historyFile);
        }
    }
}
