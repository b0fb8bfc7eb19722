using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The suppliers register.</summary>
public partial class SuppliersView : UserControl
{
    /// <summary>Builds the view.</summary>
    public SuppliersView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
