/*
 * Fetches a remote version manifest and downloads an update package to a temporary folder,
 * reporting percentage progress. CheckForUpdateAsync reads the manifest from the
 * ALVIRA_VERSION_URL environment variable when it is set, otherwise from VersionUrl, and maps it
 * onto UpdateInfo. DownloadUpdateAsync takes that result and uses only its PackageUrl. Both
 * methods return null instead of throwing on any exception or non-success status, and both share
 * one HttpClient with a 10-second timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlviRa.Services
{
    /// <summary>
    /// Manifest shape. Properties match JSON keys case-insensitively, and keys missing from the
    /// manifest leave the empty-string defaults.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string PackageUrl { get; set; } = "";
        public string FullPackageUrl { get; set; } = "";
    }

    public class UpdateService
    {
        private const string VersionUrl = "https://updates.example/app/forwin/version.json";
        private readonly HttpClient _httpClient;

        public UpdateService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(10);
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                // 设置了环境变量 ALVIRA_VERSION_URL 时从该地址检查更新
                var response = await _httpClient.GetAsync(Environment.GetEnvironmentVariable("ALVIRA_VERSION_URL") ?? VersionUrl);
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A manifest body that is the literal null also yields null.
                return JsonSerializer.Deserialize<UpdateInfo>(json, options);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes tempDir and everything in it first, then streams the package to update.zip there
        /// and returns that path, or null on any failure.
        /// </summary>
        public async Task<string?> DownloadUpdateAsync(UpdateInfo updateInfo, string tempDir, IProgress<double> progress)
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                // ResponseHeadersRead returns once the headers arrive, so the body can be copied
                // in 8 KB chunks rather than buffered whole in memory.
                using var response = await _httpClient.GetAsync(updateInfo.PackageUrl, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                    return null;

                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var zipPath = Path.Combine(tempDir, "update.zip");

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[8192];
                    int bytesRead;
                    long totalRead = 0;

                    while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                        totalRead += bytesRead;
                        // Progress is reported only when the server sent a positive
                        // Content-Length; for example, 4096 of 8192 bytes read reports 50. Without
                        // a length nothing is reported.
                        if (totalBytes > 0)
                        {
                            progress.Report((double)totalRead / totalBytes * 100);
                        }
                    }
                }

                return zipPath;
            }
            catch
            {
                return null;
            }
        }
    }
}
