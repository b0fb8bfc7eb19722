/*
 * Shows the app's own modal dialogs for dialog view models and wraps the system file and folder
 * pickers. Show hosts a view model in a DialogWindow owned by the active window and turns the view
 * model's CloseRequested event into the dialog result. Confirm, Alert, Prompt and PromptNumber
 * each build a view model, pass it to Show and return a value only when the result is true.
 */
using System.Windows;
using Microsoft.Win32;
using ElreRia.Desktop.ViewModels;

namespace ElreRia.Desktop.Services;

/// <summary>Affiche les boîtes de dialogue (dans le style de l'app) et ouvre les sélecteurs de fichiers.</summary>
public sealed class DialogService
{
    /// <summary>Affiche la boîte de dialogue pour un ViewModel donné ; retourne le résultat (ou null).</summary>
    public bool? Show(DialogViewModelBase vm)
    {
        // The active window is the owner, so a dialog opened from another dialog stacks above it;
        // MainWindow is used when no window is active.
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;
        var window = new DialogWindow { DataContext = vm, Owner = owner };
        vm.CloseRequested += (_, result) =>
        {
            // Setting DialogResult closes a window shown with ShowDialog; if that throws
            // InvalidOperationException, the window is closed directly instead.
            try { window.DialogResult = result; }
            catch (InvalidOperationException) { window.Close(); }
        };
        return window.ShowDialog();
    }

    /// <summary>
    /// Only an explicit true counts as confirmation; false and null (window closed another way)
    /// both return false.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText = "Confirmer", bool danger = false)
        => Show(new MessageDialogViewModel(title, message, confirmText, "Annuler", danger ? MessageKind.Danger : MessageKind.Question)) == true;

    public void Alert(string title, string message, MessageKind kind = MessageKind.Info)
        => Show(new MessageDialogViewModel(title, message, "OK", null, kind));

    /// <summary>Demande un texte ou un nombre ; retourne null si annulé.</summary>
    public string? Prompt(string title, string message, string label, string initial = "", bool required = true, bool multiline = false)
    {
        var vm = new PromptDialogViewModel(title, message, label, initial, required, multiline);
        // The entered text comes back trimmed, so "  abc " returns "abc".
        return Show(vm) == true ? vm.Value.Trim() : null;
    }

    public decimal? PromptNumber(string title, string message, string label, decimal? initial = null)
    {
        // The initial value keeps at most two decimals, e.g. 3.456 becomes "3.46" and 12.50
        // becomes "12.5"; null leaves the field empty.
        var vm = new PromptDialogViewModel(title, message, label, initial?.ToString("0.##") ?? "", true, false) { Numeric = true };
        return Show(vm) == true ? vm.Number : null;
    }

    public string? OpenFile(string filter, string? title = null)
    {
        var dlg = new OpenFileDialog { Filter = filter, Title = title ?? "Ouvrir" };
        // Returns null when the user cancels the picker.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? SaveFile(string filter, string defaultName)
    {
        var dlg = new SaveFileDialog { Filter = filter, FileName = defaultName };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }
}
