/*
 * A wizard page with no logic of its own beyond detaching its data on unload.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{

public partial class PageSolutionSelection : Page
{

    public PageSolutionSelection()
    {
        Unloaded += (_, e) =>
        {
            // Unload
            DataContext = null;
        };

        InitializeComponent();
    }

}

} // RallaVia.UI3
