#nullable disable

using System;
using System.Windows;

namespace NortaRio
{
    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        private readonly AT2LoadingSpinner m_spinner;

        public SplashScreenWindow()
        {
            this.InitializeComponent();
            m_spinner = new AT2LoadingSpinner(spinnerHost, spinnerOuter, spinnerInner, spinnerRotation, false);
            // The spinner draws from the host's height, so it starts once the layout is done.
            this.ContentRendered += (s, e) => m_spinner.Start();
            this.Closed += (s, e) => m_spinner.Stop();
        }
    }
}
