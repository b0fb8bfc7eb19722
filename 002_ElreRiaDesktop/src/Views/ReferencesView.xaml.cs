using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The reference register.</summary>
public partial class ReferencesView : UserControl
{
    /// <summary>Builds the view.</summary>
    public ReferencesView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
