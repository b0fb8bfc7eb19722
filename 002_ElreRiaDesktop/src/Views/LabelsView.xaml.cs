using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The label-printing screen.</summary>
public partial class LabelsView : UserControl
{
    /// <summary>Builds the view.</summary>
    public LabelsView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
