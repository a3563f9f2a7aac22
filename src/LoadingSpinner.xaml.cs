/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
#nullable disable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace NortaRio
{
    public partial class LoadingSpinner : UserControl
    {
        public LoadingSpinner()
        {
            this.InitializeComponent();
        }
    }
}
