using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The licence activation screen.</summary>
public partial class ActivationView : UserControl
{
    /// <summary>Builds the view.</summary>
    public ActivationView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
