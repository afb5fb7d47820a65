/*
 * Shows the download history in a grid and lets the user clear it, open a recorded file or show it
 * in Explorer. The constructor takes the shared DownloadHistoryService and a download directory.
 * GetFilePath uses that directory for records whose stored path is empty or not fully qualified.
 * Double-clicking a file name and the per-row open button both go through OpenFile, and the folder
 * button goes through OpenContainingFolder. Both report a missing target or a launch error in a
 * message box instead of throwing.
 */
using System.Windows;
using System.IO;
using AlviRa.Services;

namespace AlviRa.Windows
{
    public partial class DownloadHistoryWindow : Window
    {
        private readonly DownloadHistoryService _service;
        private readonly string _downloadDir;

        /// <summary>
        /// LoadHistory must run after InitializeComponent, because HistoryGrid exists only once the
        /// markup has loaded.
        /// </summary>
        public DownloadHistoryWindow(DownloadHistoryService service, string downloadDir)
        {
            _service = service;
            _downloadDir = downloadDir;
            InitializeComponent();
            LoadHistory();
        }

        private void LoadHistory()
        {
            // Uses the lenient read, so a corrupt history file shows as an empty grid rather than
            // an error.
            HistoryGrid.ItemsSource = _service.GetRecords();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要清空所有下载记录吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _service.ClearRecords();
                // The file is simply deleted, so the grid reloads empty and the next AddRecord
                // starts a fresh list.
                LoadHistory();
            }
        }

        private void FileName_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click opens the file, using the row's DataContext as the record.
            // Marking the event handled keeps the parent elements' ordinary handlers from acting
            // on the click.
            if (e.ClickCount == 2)
            {
                if (sender is System.Windows.FrameworkElement element && element.DataContext is DownloadRecord record)
                {
                    OpenFile(record);
                    e.Handled = true;
                }
            }
        }

        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their record in Tag; a button whose Tag is anything else is
            // ignored.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is DownloadRecord record)
            {
                OpenFile(record);
            }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is DownloadRecord record)
            {
                OpenContainingFolder(record);
            }
        }

        private void OpenFile(DownloadRecord record)
        {
            var filePath = GetFilePath(record);
            if (!File.Exists(filePath)) {
                System.Windows.MessageBox.Show("文件不存在，可能已被移动或删除。", "无法打开文件", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            try {
                // UseShellExecute lets the shell open the file with its associated program instead
                // of starting it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show($"打开文件失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void OpenContainingFolder(DownloadRecord record)
        {
            var filePath = GetFilePath(record);
            var dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                System.Windows.MessageBox.Show("文件所在目录不存在，可能已被移动或删除。", "无法打开目录", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            try {
                // If the file still exists, /select opens the folder with that file highlighted;
                // otherwise only the folder opens. The quotes keep paths with spaces as one
                // argument.
                var selectArg = File.Exists(filePath) ? $"/select,\"{filePath}\"" : $"\"{dir}\"";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = "explorer.exe",
                    Arguments = selectArg,
                    UseShellExecute = true
                });
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show($"打开目录失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private string GetFilePath(DownloadRecord record)
        {
            // A fully qualified stored path is used as it is. Otherwise only the file-name part of
            // FileName is joined to the download directory: FileName sub\a.pdf with directory
            // D:\Downloads gives D:\Downloads\a.pdf.
            if (!string.IsNullOrWhiteSpace(record.FilePath) && Path.IsPathFullyQualified(record.FilePath)) {
                return record.FilePath;
            }
            return Path.Combine(_downloadDir, Path.GetFileName(record.FileName));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
