/*
 * On load, asks the update service for the published version. When that version parses as newer
 * than this assembly's version and the user accepts the dialog, it downloads the package to a temp
 * folder while a progress window shows the reported progress. It then launches updater.exe with
 * the zip path, the install folder and the executable name, and shuts the app down. A button opens
 * the download history window over the user's Downloads folder, using the window's single history
 * service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using AlviRa.Services;
using AlviRa.Windows;

namespace AlviRa
{
    public partial class MainWindow : Window
    {
        private readonly UpdateService _updateService = new UpdateService();
        private readonly DownloadHistoryService _downloadHistoryService = new DownloadHistoryService();

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var info = await _updateService.CheckForUpdateAsync();
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            if (info == null || !Version.TryParse(info.Version, out var newVersion) || newVersion <= currentVersion)
                return;

            var updateWindow = new UpdateWindow(info, currentVersion.ToString(3)) { Owner = this };
            if (updateWindow.ShowDialog() != true)
                return;

            var progressWindow = new DownloadProgressWindow { Owner = this };
            progressWindow.Show();
            // A Progress<T> created here on the UI thread posts each report back to that thread,
            // so UpdateProgress runs where it may touch the window.
            var zipPath = await _updateService.DownloadUpdateAsync(info,
                Path.Combine(Path.GetTempPath(), "AlviRa_Update"), new Progress<double>(progressWindow.UpdateProgress));
            progressWindow.Close();

            if (zipPath == null)
            {
                MessageBox.Show("更新包下载失败，请稍后再试。", "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 启动 updater 替换主程序文件，主程序随即退出
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(AppContext.BaseDirectory, "updater.exe"),
                ArgumentList = { zipPath, AppContext.BaseDirectory, Path.GetFileName(Environment.ProcessPath)! }
            });
            Application.Current.Shutdown();
        }

        private void BtnDownloadHistory_Click(object sender, RoutedEventArgs e)
        {
            var downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            new DownloadHistoryWindow(_downloadHistoryService, downloadDir) { Owner = this }.ShowDialog();
        }
    }
}
