using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>A confirmation message dialog.</summary>
public partial class MessageDialogView : UserControl
{
    /// <summary>Builds the view.</summary>
    public MessageDialogView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
