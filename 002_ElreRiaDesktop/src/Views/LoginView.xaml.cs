using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

/// <summary>The sign-in screen.</summary>
public partial class LoginView : UserControl
{
    /// <summary>Builds the view.</summary>
    public LoginView()
    {
        // Loads the XAML and wires its named elements, so it must run first.
        InitializeComponent();
    }
}
