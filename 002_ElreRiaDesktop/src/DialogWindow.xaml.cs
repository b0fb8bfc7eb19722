using System.Windows;

namespace ElreRia.Desktop;

/// <summary>Hosts any dialog view-model; DialogService sets its result when the view-model asks to close.</summary>
public partial class DialogWindow : Window
{
    public DialogWindow() => InitializeComponent();
}
