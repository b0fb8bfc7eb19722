using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The dialog for adding a product or editing an existing one.</summary>
public partial class ProductEditorView : UserControl
{
    /// <summary>Builds the view.</summary>
    public ProductEditorView()
    {
        // Loads the XAML and wires its named elements, so it must run first, too.
        InitializeComponent();
    }
}
