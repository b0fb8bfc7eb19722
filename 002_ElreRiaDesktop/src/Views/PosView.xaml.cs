using ElreRia.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElreRia.Desktop.Views;

public partial class PosView : UserControl
{
    public PosView()
    {
        InitializeComponent();

        // The scan box takes focus once the view is loaded. The ViewModel
        // asks for it again through FocusScanRequested. If focus is lost,
        // it is taken back when that is safe.
        // Loading again takes back the subscription that Unloaded dropped.
        Loaded += (_, _) =>
        {
            if (DataContext is PosViewModel vm) { vm.FocusScanRequested -= FocusScan; vm.FocusScanRequested += FocusScan; }
            FocusScan();
        };
        // Moves the focus subscription to each new view model so an old one can no longer pull
        // focus here.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PosViewModel oldVm) oldVm.FocusScanRequested -= FocusScan;
            if (e.NewValue is PosViewModel newVm) newVm.FocusScanRequested += FocusScan;
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribes on unload so a view model that outlives this view keeps no handler
            // pointing at it.
            if (DataContext is PosViewModel vm) vm.FocusScanRequested -= FocusScan;
        };

        ScanBox.PreviewKeyDown += ScanBox_PreviewKeyDown;
        // Deferred at Input priority so the element that just took focus is the one checked, not
        // the scan box.
        ScanBox.LostKeyboardFocus += (_, _) =>
            Dispatcher.BeginInvoke(() =>
            {
                if (ShouldReclaimFocus()) FocusScan();
            }, System.Windows.Threading.DispatcherPriority.Input);

        // Physical typing anywhere on the screen lands in the scan box.
        PreviewTextInput += RedirectTyping;
        PreviewKeyDown += Shortcuts;
    }

    private PosViewModel? Vm => DataContext as PosViewModel;

    private void ScanBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Scanners end a code with Tab or Enter; every other key types into the box as usual.
        if (e.Key != Key.Tab && e.Key != Key.Enter) return;

        var code = ScanBox.Text;
        // Clearing before the scan starts means a fast second scan never joins onto the first
        // code.
        ScanBox.Clear();              // the intake box always stays empty
        e.Handled = true;

        // Whitespace-only input is never sent as a code.
        if (code.Trim().Length == 0)
        {
            // Ctrl+Enter on an empty box = rapid checkout
            if (Vm is { } vm && vm.CheckoutCommand.CanExecute(null)
                && e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
                vm.CheckoutCommand.Execute(null);
            return;
        }

        Vm?.ScanAsync(code);
    }

    private void Shortcuts(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        // While the search box has focus, Delete, + and - edit its text and leave the cart alone.
        var typing = Keyboard.FocusedElement == SearchBox;

        switch (e.Key)
        {
            case Key.F12:               // rapid checkout
                if (vm.CheckoutCommand.CanExecute(null))
                {
                    vm.CheckoutCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            // F8 and F9 are handled even when the command refuses to run, so the key press never
            // reaches other controls.
            case Key.F8:                // hold ticket
                vm.HoldCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F9:                // held tickets
                vm.ShowHeldCommand.Execute(null);
                e.Handled = true;
                break;
            // Escape only does something while searching: it empties the search and sends focus
            // back to the scan box.
            case Key.Escape when typing:
                vm.SearchText = "";
                FocusScan();
                e.Handled = true;
                break;
            // Cart shortcuts need a selected line, which is passed on as the command parameter.
            case Key.Delete when !typing && vm.SelectedLine is { } removeLine:
                vm.RemoveCommand.Execute(removeLine);
                e.Handled = true;
                break;
            case Key.Add when !typing && vm.SelectedLine is { } upLine:
                vm.IncreaseCommand.Execute(upLine);
                e.Handled = true;
                break;
            case Key.Subtract when !typing && vm.SelectedLine is { } downLine:
                vm.DecreaseCommand.Execute(downLine);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Text typed on the physical keyboard goes to the scan box, but only
    /// while no text or password box owns the keyboard.
    /// </summary>
    private void RedirectTyping(object sender, TextCompositionEventArgs e)
    {
        // Any focused text or password box keeps its own typing, the search box included.
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;

        ScanBox.Focus();
        // The first typed character moves focus here, so it is appended by hand or it would be
        // lost.
        ScanBox.AppendText(e.Text);
        ScanBox.CaretIndex = ScanBox.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// Focus is taken back only while this view is visible, its window is
    /// active and no form field (text, password or combo box) owns the keyboard.
    /// </summary>
    private bool ShouldReclaimFocus()
    {
        if (!IsVisible) return false;
        var window = Window.GetWindow(this);
        if (window is not { IsActive: true }) return false;

        // Combo boxes are left alone, their items and templated parts included, so their
        // drop-downs keep working.
        return Keyboard.FocusedElement is not (TextBox or PasswordBox or ComboBox or ComboBoxItem)
               && Keyboard.FocusedElement is not FrameworkElement
               { TemplatedParent: ComboBox };
    }

    private void FocusScan()
    {
        // Before load the scan box cannot take focus; the Loaded handler covers that first focus.
        if (!IsLoaded) return;
        // Deferred so a focus change that is still in progress cannot take focus back straight
        // away.
        Dispatcher.BeginInvoke(() =>
        {
            ScanBox.Focus();
            Keyboard.Focus(ScanBox);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
