/*
 * Updates a program in two stages. Run normally, it copies its own updater.* files into a fresh
 * temp folder, relaunches that copy with a --from-temp marker and absolute paths, then exits. The
 * relaunched copy waits until no process named after the main executable is running, extracts the
 * zip over the target directory, and starts the main executable. Exit code 0 means handoff or
 * success; 1 means bad arguments or any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Updater
{
    class Program
    {
        static int Main(string[] args)
        {
            // Skips past the optional marker, so both stages read zip, target and exe name at the
            // same positions.
            int argOffset = 0;

            // 第一步：从主程序目录被调用，复制自身到临时目录后重新启动
            if (args.Length > 0 && string.Equals(args[0], "--from-temp", StringComparison.OrdinalIgnoreCase))
            {
                argOffset = 1;
            }

            // With the marker present, four arguments are needed in total.
            if (args.Length - argOffset < 3)
            {
                Console.WriteLine("用法: updater.exe <zip路径> <目标目录> <主程序名>");
                return 1;
            }

            string zipPath = args[argOffset];
            string targetDir = args[argOffset + 1];
            string exeName = args[argOffset + 2];

            Console.WriteLine("正在更新 AI老师傅...");

            try
            {
                // 如果是从主程序目录调用的（首次），复制自身到临时目录并重新启动
                if (argOffset == 0)
                {
                    // A GUID in the folder name gives each run its own folder.
                    string tempDir = Path.Combine(Path.GetTempPath(),
                        "AlviRa_Updater_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);

                    // 复制 updater 自身文件到临时目录
                    foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "updater.*"))
                    {
                        File.Copy(f, Path.Combine(tempDir, Path.GetFileName(f)), true);
                    }

                    // 从临时目录重新启动，传入原始参数
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = Path.Combine(tempDir, "updater.exe"),
                        ArgumentList = { "--from-temp", Path.GetFullPath(zipPath), Path.GetFullPath(targetDir), exeName },
                        WorkingDirectory = tempDir,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return 0;
                }

                // 第二步：从临时目录运行，此时主程序已经退出
                Console.WriteLine("等待主程序退出...");
                // 额外等待文件释放
                while (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)).Length > 0)
                {
                    Thread.Sleep(500);
                }

                Console.WriteLine("解压更新包...");
                // The true flag overwrites existing files in targetDir.
                ZipFile.ExtractToDirectory(zipPath, targetDir, true);

                Console.WriteLine("更新完成，正在启动主程序...");
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(targetDir, exeName),
                    WorkingDirectory = targetDir,
                    UseShellExecute = true
                };
                Process.Start(startInfo);

                Console.WriteLine("更新成功！");
                return 0;
            }
            catch (Exception ex)
            {
                // Failures in either stage end here, including copying, extraction and launching.
                Console.WriteLine("更新失败: " + ex.Message);
                return 1;
            }
        }
    }
}
