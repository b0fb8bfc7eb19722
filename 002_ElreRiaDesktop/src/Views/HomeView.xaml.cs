using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The dashboard.</summary>
public partial class HomeView : UserControl
{
    /// <summary>Builds the view.</summary>
    public HomeView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
