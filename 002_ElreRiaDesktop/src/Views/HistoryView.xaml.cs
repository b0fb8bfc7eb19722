using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Only loads the XAML; all behaviour lives in the bound view model.
    /// </summary>
    public HistoryView() => InitializeComponent();
}
