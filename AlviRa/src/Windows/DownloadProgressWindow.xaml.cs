/*
 * Progress dialog whose UpdateProgress may be called from any thread. It hands the update to the
 * UI thread and shows one decimal, so 42.37 appears as 42.4%.
 */
using System.Windows;

namespace AlviRa.Windows
{
    public partial class DownloadProgressWindow : Window
    {

        public DownloadProgressWindow()
        {
            InitializeComponent();
        }

        public void UpdateProgress(double percent)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = percent;
                ProgressText.Text = $"{percent:F1}%";
            });
        }
    }
}
