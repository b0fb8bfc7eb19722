using System.Windows;

namespace ElreRia.Desktop;

/// <summary>Shows MainViewModel.Screen and the toasts.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
