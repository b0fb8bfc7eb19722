using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The category tree.</summary>
public partial class CategoriesView : UserControl
{
    /// <summary>
    /// Only loads the XAML; all behaviour lives in the bound view model.
    /// </summary>
    public CategoriesView() => InitializeComponent();
}
