/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class HeldSalesView : UserControl
{
    public HeldSalesView() => InitializeComponent();
}
