/*
 * Tests the update, download-history and login-history services, each test against a fresh
 * temporary config folder. For the update calls, they use a local HttpListener that answers every
 * request with one fixed status and body. Each test instance owns one listener, which Serve starts
 * and Dispose closes. The version URL is passed through an environment variable that Dispose
 * clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AlviRa.Services;
using Xunit;

// 各测试共用进程级的 XDG_CONFIG_HOME 与 ALVIRA_VERSION_URL，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviRa.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// A new temp folder per test, since xUnit builds one instance of the class for each test.
        /// </summary>
        private readonly string _appData = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpListener _listener = new HttpListener();

        public ServiceTests()
        {
            // 服务的 ApplicationData 指向临时目录，不碰真实用户的目录
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        }

        public void Dispose()
        {
            _listener.Close();
            Environment.SetEnvironmentVariable("ALVIRA_VERSION_URL", null);
        }

        // 在 127.0.0.1 上启动一个对任何请求都返回同一响应的 HTTP 服务，返回其地址
        private string Serve(int status, byte[] body)
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener
            // can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Answers requests until Dispose closes the listener; the pending GetContextAsync then
            // fails and the task ends.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    context.Response.StatusCode = status;
                    // A Content-Length header tells the client the full body size up front.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            // The path after this base does not matter, since every path gets the same reply;
            // tests append version.json or update.zip.
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Keeps every reported value in order, so a test can check the last one.
        /// </summary>
        private class ProgressRecorder : IProgress<double>
        {
            public List<double> Values { get; } = new List<double>();
            public void Report(double value) => Values.Add(value);
        }

        [Fact]
        public async Task CheckForUpdateReadsServedVersionFile()
        {
            var json = "{\"version\":\"1.2.0\",\"releaseDate\":\"2026-12-01\",\"releaseNotes\":\"修复若干问题\",\"packageUrl\":\"http://127.0.0.1/update.zip\"}";
            // Points the service at the local server through the variable it reads.
            Environment.SetEnvironmentVariable("ALVIRA_VERSION_URL", Serve(200, Encoding.UTF8.GetBytes(json)) + "version.json");

            var info = await new UpdateService().CheckForUpdateAsync();

            Assert.NotNull(info);
            Assert.Equal("1.2.0", info.Version);
            Assert.Equal("2026-12-01", info.ReleaseDate);
            Assert.Equal("修复若干问题", info.ReleaseNotes);
            Assert.Equal("http://127.0.0.1/update.zip", info.PackageUrl);
        }

        [Fact]
        public async Task DownloadUpdateWritesZipAndReportsProgress()
        {
            // Seed 1 makes the 100000 bytes the same on every run; the server returns them
            // unchanged as the package.
            var body = new byte[100000];
            new Random(1).NextBytes(body);
            var info = new UpdateInfo { PackageUrl = Serve(200, body) + "update.zip" };
            var tempDir = Path.Combine(_appData, "update");
            Directory.CreateDirectory(tempDir);
            // A leftover file in the target folder; the assert below requires the download to have
            // removed it.
            File.WriteAllText(Path.Combine(tempDir, "old.txt"), "旧文件");
            var progress = new ProgressRecorder();

            var zipPath = await new UpdateService().DownloadUpdateAsync(info, tempDir, progress);

            Assert.Equal(Path.Combine(tempDir, "update.zip"), zipPath);
            Assert.Equal(body, File.ReadAllBytes(zipPath!));
            Assert.False(File.Exists(Path.Combine(tempDir, "old.txt")));
            // The final report must be 100, so progress runs on a 0 to 100 scale and ends at
            // complete.
            Assert.Equal(100, progress.Values.Last());
        }

        [Fact]
        public async Task NonSuccessStatusGivesNull()
        {
            // One 404 server serves both calls, and each must give null instead of throwing.
            var url = Serve(404, Array.Empty<byte>());
            Environment.SetEnvironmentVariable("ALVIRA_VERSION_URL", url + "version.json");
            var service = new UpdateService();

            Assert.Null(await service.CheckForUpdateAsync());
            Assert.Null(await service.DownloadUpdateAsync(new UpdateInfo { PackageUrl = url + "update.zip" },
                Path.Combine(_appData, "update"), new ProgressRecorder()));
        }

        [Fact]
        public void DownloadHistoryKeepsNewestHundredAndClears()
        {
            var service = new DownloadHistoryService();
            // This adds 101 records, file0 to file100. With a cap of 100 and newest first, file100
            // leads, file1 ends and file0 is dropped.
            for (int i = 0; i < 101; i++)
                service.AddRecord(new DownloadRecord { FileName = $"file{i}.zip" });

            var records = service.GetRecords();
            Assert.Equal(100, records.Count);
            Assert.Equal("file100.zip", records[0].FileName);
            Assert.Equal("file1.zip", records[99].FileName);

            service.ClearRecords();
            Assert.Empty(service.GetRecords());
        }

        [Fact]
        public void UnreadableDownloadHistoryReadsAsEmpty()
        {
            var service = new DownloadHistoryService();
            // Writing here works only if the Alvira folder under the config root already exists
            // once the service is built. The file name has to be the service's history file for
            // the check to mean anything.
            File.WriteAllText(Path.Combine(_appData, "Alvira", "download_history.json"), "{ 不是 JSON");

            Assert.Empty(service.GetRecords());
        }

        [Fact]
        public void LoginHistoryRemembersAndUpdatesPassword()
        {
            var service = new LoginHistoryService();
            // Saving alice twice must leave two names, with her second password replacing the
            // first.
            service.SaveRecord("alice", "密码1");
            service.SaveRecord("bob", "secret");
            service.SaveRecord("alice", "密码2");

            var records = service.GetRecords();
            Assert.Equal(new[] { "alice", "bob" }, records.Select(r => r.Username));
            Assert.Equal("密码2", service.GetDecryptedPassword(service.FindByUsername("alice")!));
            Assert.Equal("secret", service.GetDecryptedPassword(service.FindByUsername("bob")!));
        }

        [Fact]
        public void LoginHistoryKeepsTwentyAndDeletesOneUser()
        {
            var service = new LoginHistoryService();
            // Saving 21 users with a cap of 20 drops user0, the first saved. Deleting user5 then
            // leaves 19 and does not touch its neighbour user6.
            for (int i = 0; i < 21; i++)
                service.SaveRecord($"user{i}", "pw");

            Assert.Equal(20, service.GetRecords().Count);
            Assert.Null(service.FindByUsername("user0"));

            service.DeleteRecord("user5");
            Assert.Null(service.FindByUsername("user5"));
            Assert.Equal(19, service.GetRecords().Count);
            Assert.NotNull(service.FindByUsername("user6"));
        }

        [Fact]
        public void UndecryptablePasswordGivesNull()
        {
            var service = new LoginHistoryService();
            service.SaveRecord("alice", "secret");
            var record = service.FindByUsername("alice")!;
            var bytes = Convert.FromBase64String(record.EncryptedPassword);
            // Flipping the low bit of the last stored byte must make decryption fail and give
            // null. The second call must give null for text that is not Base64 at all.
            bytes[^1] ^= 1;
            record.EncryptedPassword = Convert.ToBase64String(bytes);

            Assert.Null(service.GetDecryptedPassword(record));
            Assert.Null(service.GetDecryptedPassword(new LoginRecord { EncryptedPassword = "不是 base64" }));
        }
    }
}
