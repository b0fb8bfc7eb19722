using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The employees and roles page.</summary>
public partial class EmployeesView : UserControl
{
    /// <summary>Builds the view.</summary>
    public EmployeesView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
