/*
 * Runs the built updater.exe as a child process, as the client does, and checks its exit codes and
 * console text. Start launches it with captured output, and Run also collects that output and the
 * exit code. One test applies a real zip over a folder while an old client is still running; the
 * other checks the failure paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace AlviRa.Tests
{
    // 像客户端一样以独立进程运行构建出的 updater.exe
    public class UpdaterTests
    {
        private static Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "updater.exe"), args)
            {
                RedirectStandardOutput = true
            };
            return Process.Start(psi)!;
        }

        private static (int ExitCode, string Output) Run(params string[] args)
        {
            using var process = Start(args);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void AppliesZipOverTargetAndStartsClient()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            var target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
            File.WriteAllText(Path.Combine(source, "app.txt"), "新版本");
            File.WriteAllText(Path.Combine(target, "app.txt"), "旧版本");
            var zipPath = Path.Combine(root, "update.zip");
            ZipFile.CreateFromDirectory(source, zipPath);
            var client = Path.Combine(target, "alvira_client");
            // 旧客户端 6 秒后才退出，退出前还在写 app.txt；新客户端写 started.txt
            File.WriteAllText(client, "#!/bin/sh\n[ \"$1\" = old ] && sleep 6 && echo 旧版本 > app.txt && exit\necho started > started.txt\n");
            File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The old client runs with target as its working directory, so its late write lands on
            // target/app.txt.
            using var oldClient = Process.Start(new ProcessStartInfo(client, "old") { WorkingDirectory = target })!;

            // 像用户在 root 下手动运行一样使用相对路径
            Environment.CurrentDirectory = root;
            // The arguments follow the client's order: package zip, install folder, executable
            // name, here all relative to root.
            using (var process = Start("update.zip", "target", "alvira_client"))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            var mark = Path.Combine(target, "started.txt");
            // Waits up to 100 × 200 ms = 20 s for the new client. That client writes started.txt
            // into target, so the updater must start it with target as its working directory.
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(200);
            Assert.True(File.Exists(mark));
            oldClient.WaitForExit();
            // The old client rewrites the old text about 6 s in, so this passes only if the
            // updater copied the new files after that, i.e. after the old client exited.
            Assert.Equal("新版本", File.ReadAllText(Path.Combine(target, "app.txt")));
        }

        [Fact]
        public void FailsWithUsageOrErrorText()
        {
            // Two arguments are too few and must give exit code 1 with the usage text.
            var usage = Run("a.zip", "target");
            Assert.Equal(1, usage.ExitCode);
            Assert.Contains("用法", usage.Output);

            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A leading --from-temp with a package that does not exist must fail with exit code 1
            // and the failure text.
            var failed = Run("--from-temp", missing + ".zip", missing, "absent_client");
            Assert.Equal(1, failed.ExitCode);
            Assert.Contains("更新失败", failed.Output);
        }
    }
}
