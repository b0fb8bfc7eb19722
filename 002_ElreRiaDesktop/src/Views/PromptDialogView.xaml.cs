using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>A free-text entry dialog.</summary>
public partial class PromptDialogView : UserControl
{
    /// <summary>Builds the view.</summary>
    public PromptDialogView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
