/*
 * Shows the about box: the localized about text with the version name filled in, and an OK button
 * that closes the window.
 */
#nullable disable

using System.Windows;

namespace NortaRio
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
            // string.Format puts the version name in place of the text's {0}.
            this.txtAbout.Text = string.Format(Languages.Strings.AboutWindowText, Config.VERSION_NAME);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
