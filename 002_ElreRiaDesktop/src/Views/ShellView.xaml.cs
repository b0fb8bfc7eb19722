using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElreRia.Desktop.Views;

/// <summary>The application shell: the navigation, the alerts list, and the content host.</summary>
public partial class ShellView : UserControl
{
    /// <summary>Builds the view.</summary>
    public ShellView()
    {
        // Loads the XAML and creates UserMenu, which CloseUserMenu needs before it can run.
        InitializeComponent();
    }

    /// <summary>Closes the user popup once a command has been chosen, rather than leaving a menu open.</summary>
    private void CloseUserMenu(object sender, RoutedEventArgs e)
        => UserMenu.IsChecked = false;
}
