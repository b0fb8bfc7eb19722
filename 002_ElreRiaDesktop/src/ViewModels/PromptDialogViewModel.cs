/*
 * Asks for one value in a modal dialog and checks it when the user confirms. A rejected value puts
 * a message in Error and leaves the dialog open. Cancel closes with false, and Confirm closes with
 * true only after the checks pass.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Boîte de saisie d'une valeur.</summary>
public sealed partial class PromptDialogViewModel : DialogViewModelBase
{
    private readonly bool _required;

    public override string Title { get; }
    public override double DialogWidth => 480;

    public string Message { get; }
    public string Label { get; }
    public bool Multiline { get; }
    /// <summary>Vrai : la valeur doit être un nombre positif ou nul après confirmation.</summary>
    public bool Numeric { get; init; }
    /// <summary>Valeur numérique résultante (mettre Numeric = true).</summary>
    public decimal Number { get; private set; }

    [ObservableProperty] private string _value;
    [ObservableProperty] private string? _error;

    public PromptDialogViewModel(string title, string message, string? label,
        string initial, bool required, bool multiline)
    {
        _required = required;
        Title = title;
        Message = message;
        Label = label!;
        Multiline = multiline;
        _value = initial;
    }

    [RelayCommand]
    private void Confirm()
    {
        // The required check runs first, so a blank required value in a numeric prompt reports the
        // missing field rather than the number.
        if (_required && string.IsNullOrWhiteSpace(Value))
        {
            Error = "Ce champ est obligatoire.";
            return;
        }
        if (Numeric)
        {
            // A value that parses but is negative, such as -2, is rejected just like text that
            // does not parse; 0 is accepted.
            if (!ImportService.TryParseDecimal(Value, out var v) || v < 0)
            {
                Error = "Saisissez un nombre valide.";
                return;
            }
            Number = v;
        }
        Close(true);
    }

    [RelayCommand] private void Cancel() => Close(false);
}
