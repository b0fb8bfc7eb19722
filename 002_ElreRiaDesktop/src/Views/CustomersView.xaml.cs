using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The customers register.</summary>
public partial class CustomersView : UserControl
{
    /// <summary>Builds the view.</summary>
    public CustomersView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
