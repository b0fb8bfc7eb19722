using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The ElreRia logo mark.</summary>
public partial class LogoMark : UserControl
{
    /// <summary>Builds the view.</summary>
    public LogoMark()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
