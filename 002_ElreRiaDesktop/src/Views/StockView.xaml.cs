/*
 * A WPF user control whose constructor only loads its XAML-declared content.
 */
using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
    }
}
