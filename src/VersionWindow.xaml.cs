/*
 * Fills the About window when it loads, using localized strings for the title and OK label and the
 * executing assembly's name and version. The OK button only closes the window.
 */
using System.Reflection;
using System.Windows;

namespace DeskPet
{
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = LocalizationHelper.GetString("AboutTitle");
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            ProductText.Text = assembly.Name;
            VersionText.Text = "Version " + assembly.Version;
            OkButton.Content = LocalizationHelper.GetString("OK");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
