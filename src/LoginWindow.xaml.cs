/*
 * Shows the account panels (sign in, skip, register, sign out) and the data path setting in one
 * tabbed window. Sign-in, skip and sign-out each end in ReloadLibrary, which takes one of two
 * paths. When the skip button is shown, it closes this window, loads the data and opens the main
 * window. Otherwise it refreshes the account panels, reloads the library and updates the main
 * window's bindings only if that window already exists. A new data path is saved as soon as it is
 * picked.
 */
#nullable disable

using System.Threading.Tasks;
using System.Windows;

namespace NortaRio
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow(SettingsTabs tab)
        {
            this.InitializeComponent();
            // Settings opens the second tab, while Account and Unspecified both open the first.
            this.tabs.SelectedIndex = tab == SettingsTabs.Settings ? 1 : 0;
            this.txtDataPath.Text = Settings.GetString("data_path");
            this.ShowAccount();
        }

        /// <summary>
        /// Set when ApplicationManager.Show asks the user to sign in: the user may go on without
        /// an account, and the main window opens afterwards.
        /// </summary>
        public bool AllowSkipLogin
        {
            // The flag has no field of its own: it lives only in the skip button's visibility.
            get { return this.btnSkip.Visibility == Visibility.Visible; }
            set { this.btnSkip.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void ShowAccount()
        {
            // Both panels switch on the same test, so exactly one of them is visible; the name
            // fields are filled in either case.
            bool signedIn = !ApplicationManager.NeedLogin();
            this.panelLoggedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            this.panelLoggedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            this.txtFirstName.Text = Settings.GetString("first_name");
            this.txtLastName.Text = Settings.GetString("last_name");
            this.txtEmail.Text = Settings.GetString("email");
            this.txtLoggedInUsername.Text = Settings.GetString("username");
        }

        /// <summary>
        /// Loads the library for the account that is now in use.
        /// </summary>
        private async Task ReloadLibrary()
        {
            if (this.AllowSkipLogin)
            {
                // The window closes first, and the main window is shown only after the data has
                // loaded and the cart has been rebuilt.
                this.Close();
                // Show() would ask for a sign-in again in anonymous mode, so the data is loaded here.
                await ApplicationManager.UpdateDataAsync(false, false, false, true);
                // reloadCart looks the stored cart ids up among the loaded assets, so it has to
                // run after the update.
                MainWindow.sharedInstance.reloadCart();
                MainWindow.sharedInstance.Show();
                ApplicationManager.ShowLocalMessages();
            }
            else
            {
                this.ShowAccount();
                await ApplicationManager.UpdateDataAsync(false, MainWindow.IsReady, false, true);
                // IsReady is tested instead of using sharedInstance, because reading
                // sharedInstance would build the main window when none exists yet.
                if (MainWindow.IsReady)
                {
                    // An empty property name tells the bindings that every property of the window
                    // changed.
                    MainWindow.sharedInstance.RaiseAllPropertysChanged();
                }
            }
        }

        #region Actions

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // An empty user name or password does nothing and shows no message.
            if (this.txtUsername.Text.Length == 0 || this.txtPassword.Password.Length == 0)
            {
                return;
            }
            if (await ApplicationManager.LoginAsync(this.txtUsername.Text, this.txtPassword.Password))
            {
                await this.ReloadLibrary();
            }
            else
            {
                // The window stays open with the entered values, so the user can try again.
                MessageBox.Show(this, Languages.Strings.LoginInvalidMessage, Languages.Strings.LoginInvalidCaption);
            }
        }

        private async void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            // The choice is stored and saved before ReloadLibrary, which in this mode closes the
            // window and loads the data.
            Settings.Set("anonymous", true);
            Settings.Save();
            await this.ReloadLibrary();
        }

        private async void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            // ReloadLibrary then refreshes the panels and the library for the signed-out state.
            ApplicationManager.Logout();
            await this.ReloadLibrary();
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            ApplicationManager.OpenUrlRegister();
        }

        private void btnVisitAccount_Click(object sender, RoutedEventArgs e)
        {
            ApplicationManager.OpenUrlMyAccount();
        }

        private void btnChangePath_Click(object sender, RoutedEventArgs e)
        {
            // A Windows Forms folder picker is used from WPF, and it is disposed once the dialog
            // closes.
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only the setting changes and no files are moved; Utils builds asset folders
                    // from this setting from now on.
                    Settings.Set("data_path", fbd.SelectedPath);
                    Settings.Save();
                    this.txtDataPath.Text = fbd.SelectedPath;
                }
            }
        }

        #endregion
    }
}
