/*
 * Stores a newest-first list of download records as indented JSON in a file under the user's
 * roaming application-data folder, keeping at most 100 entries. Reads treat a missing or
 * unreadable file as an empty list. AddRecord instead asks GetRecords to throw, so a corrupt file
 * is left as it is rather than replaced by a list holding one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace AlviRa.Services
{
    /// <summary>
    /// Plain data passed between the service, the JSON file and the history window; the property
    /// names become the JSON keys.
    /// </summary>
    public class DownloadRecord
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string DownloadTime { get; set; } = "";
        public long FileSize { get; set; }
        public string Status { get; set; } = "";
    }

    public class DownloadHistoryService
    {
        private readonly string _historyFile;

        public DownloadHistoryService()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Alvira");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            _historyFile = Path.Combine(appDataPath, "download_history.json");
        }

        /// <summary>
        /// A missing file gives an empty list. With throwOnError false, a read or parse failure
        /// also gives an empty list, and a literal JSON null gives one in either mode.
        /// </summary>
        public List<DownloadRecord> GetRecords(bool throwOnError = false)
        {
            if (!File.Exists(_historyFile))
                return new List<DownloadRecord>();
            try
            {
                var json = File.ReadAllText(_historyFile);
                return JsonSerializer.Deserialize<List<DownloadRecord>>(json) ?? new List<DownloadRecord>();
            }
            catch when (!throwOnError) { return new List<DownloadRecord>(); }
        }

        public void AddRecord(DownloadRecord record)
        {
            // 记录文件读取失败时抛出异常，不覆盖原有记录
            var records = GetRecords(true);
            // Inserting at index 0 keeps the newest first, so GetRange(0, 100) drops the oldest:
            // with 100 stored, adding one makes 101 and the last is cut.
            records.Insert(0, record);
            // 最多保留 100 条
            if (records.Count > 100)
                records = records.GetRange(0, 100);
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
