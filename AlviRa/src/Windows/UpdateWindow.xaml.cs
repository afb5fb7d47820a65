/*
 * Confirmation dialog that shows the current version beside the new version, release date and
 * notes from an UpdateInfo. It closes with DialogResult true for Update or false for Cancel.
 * Setting DialogResult requires the window to have been opened with ShowDialog, which then returns
 * that value to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using AlviRa.Services;

namespace AlviRa.Windows
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;

        public UpdateWindow(UpdateInfo updateInfo, string currentVersion)
        {
            _updateInfo = updateInfo;
            InitializeComponent();

            CurrentVersionText.Text = currentVersion;
            NewVersionText.Text = updateInfo.Version;
            ReleaseDateText.Text = updateInfo.ReleaseDate;
            ReleaseNotesText.Text = updateInfo.ReleaseNotes;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
