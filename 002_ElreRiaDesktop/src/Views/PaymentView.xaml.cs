using ElreRia.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ElreRia.Desktop.Views;

public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        InitializeComponent();
    }

    // the template makes a new RadioButton for each payment method; check
    // the one that is bound to the selected method
    private void MethodLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && DataContext is PaymentViewModel vm
                                    && ReferenceEquals(rb.DataContext, vm.SelectedMethod))
            rb.IsChecked = true;
    }
}
