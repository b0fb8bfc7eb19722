using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class CashCloseView : UserControl
{
    /// <summary>
    /// Only loads the XAML; all behaviour lives in the bound view model.
    /// </summary>
    public CashCloseView() => InitializeComponent();
}
