/*
 * Shows a window that offers to run the installer, open the download manager or just close, and
 * every button handler ends by calling Quit. When ApplicationManager.IsPlugin is set, the window
 * is owned by the host window from AppSDK.GetMaxHWND and Quit only closes it. Otherwise Quit shuts
 * down the whole application.
 */
#nullable disable

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ManagedServices;

namespace NortaRio
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        #region Constructor

        public UpdateWindow()
        {
            this.InitializeComponent();

            // Bindings in the XAML resolve against the window itself, which is how HasInstaller is
            // read.
            this.DataContext = this;

            // A BadImageFormatException from loading ManagedServices is caught so the window still
            // opens, and it is logged only in plugin mode.
            try
            {
                this.Init3DSMax();
            }
            catch (BadImageFormatException e)
            {
                if (ApplicationManager.IsPlugin)         
                {
                    Utils.Error("unable to load ManagedServices. ");
                    Utils.Error(e.ToString());
                }
            }
        }

        #endregion

        #region Bind

        public bool HasInstaller
        {
            get
            {
                // The path is looked up again on each read, and it is false when no installer path
                // is found.
                string installer_path = Utils.CurrentInstallerPath();
                return installer_path != null;
            }
        }

        #endregion

        #region private

        private void Init3DSMax()
        {
            if (ApplicationManager.IsPlugin)
            {
                var helper = new WindowInteropHelper(this);
                // Setting the native owner keeps this window above the host window and lets it
                // minimize with it.
                helper.Owner        = AppSDK.GetMaxHWND();
                AppSDK.ConfigureWindowForMax(this);
                this.Focus();
            }
        }

        private void Quit()
        {
            if (ApplicationManager.IsPlugin)
            {
                this.Close();
            }
            else
            {
                App.Current.Shutdown();
            }
        }

        #endregion

        #region Actions
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            ApplicationManager.RunInstaller();
            this.Quit();
        }

        private void btnGetNewVersion_Click(object sender, RoutedEventArgs e)
        {
            ApplicationManager.OpenDownloadManager();
            this.Quit();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Quit();
        }

        #endregion
    }
}
