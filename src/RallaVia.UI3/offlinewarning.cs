/*
 * A user control whose only code loads its XAML-defined content.
 */
#nullable enable

using System.Windows.Controls;

namespace RallaVia.UI3
{

public partial class OfflineWarning : UserControl
{

    public OfflineWarning()
    {
        InitializeComponent();
    }

}

} // RallaVia.UI3
