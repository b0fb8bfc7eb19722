using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The category editor dialog.</summary>
public partial class CategoryEditorView : UserControl
{
    /// <summary>
    /// Only loads the XAML; all behaviour lives in the bound view model.
    /// </summary>
    public CategoryEditorView() => InitializeComponent();
}
