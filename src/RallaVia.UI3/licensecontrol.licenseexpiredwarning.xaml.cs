/*
 * Hosts the license-expired warning view; its constructor only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for LicenseExpiredWarning.xaml
    /// </summary>
    public partial class LicenseExpiredWarning : UserControl
    {

        public LicenseExpiredWarning()
        {
            InitializeComponent();
        }
    }
}
