using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The user editor dialog.</summary>
public partial class UserEditorView : UserControl
{
    /// <summary>Builds the view.</summary>
    public UserEditorView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
