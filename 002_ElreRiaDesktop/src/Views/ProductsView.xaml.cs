/*
 * Code-behind for a WPF user control; construction only loads the XAML-declared content.
 */
using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
    }
}
