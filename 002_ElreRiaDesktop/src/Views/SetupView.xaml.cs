using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The first-run setup screen.</summary>
public partial class SetupView : UserControl
{
    /// <summary>Builds the view.</summary>
    public SetupView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
