/*
 * Shows whether the app is licensed and lets the user enter a key, which goes to
 * LicenseService.RegisterLicense; the window closes with the outcome as its dialog result.
 */
using System.Windows;
using System.Windows.Controls;

namespace DeskPet
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = GetLocalizedString("LicenseDialogTitle");
            KeyLabel.Text = GetLocalizedString("LicenseDialogLabel");
            RegisterButton.Content = GetLocalizedString("LicenseDialogRegister");
            CancelButton.Content = GetLocalizedString("LicenseDialogCancel");

            // Shows either the registered status or the note on what an unlicensed install loses,
            // never both.
            if (LicenseService.IsLicensed)
            {
                StatusText.Text = GetLocalizedString("LicenseDialogRegistered");
                StatusText.Visibility = Visibility.Visible;
                DescriptionText.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusText.Visibility = Visibility.Collapsed;
                DescriptionText.Text = GetLocalizedString("LicenseDialogDescription");
                DescriptionText.Visibility = Visibility.Visible;
            }

            KeyTextBox.Focus();
        }

        private void KeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps Register disabled for blank or whitespace-only text, the same input
            // RegisterLicense rejects.
            RegisterButton.IsEnabled = !string.IsNullOrWhiteSpace(KeyTextBox.Text);
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var (success, message) = LicenseService.RegisterLicense(KeyTextBox.Text);

            MessageBox.Show(message, GetLocalizedString("LicenseDialogTitle"),
                           MessageBoxButton.OK,
                           success ? MessageBoxImage.Information : MessageBoxImage.Error);
            // The dialog closes on failure too, so a retry means reopening it. In WPF,
            // DialogResult can only be set on a window opened with ShowDialog; otherwise it
            // throws.
            this.DialogResult = success;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private string GetLocalizedString(string key)
        {
            return LocalizationHelper.GetString(key);
        }
    }
}
