/*
 * Defines what a dialog host reads from a dialog view model: a title, a width, an optional minimum
 * height and a close event carrying the result. A base class raises that event through Close.
 * MessageDialogViewModel derives its icon glyph, its color and its danger flag from its kind, and
 * its two commands close with true or false.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElreRia.Desktop.ViewModels;

public interface IDialogViewModel
{
    string Title { get; }
    double DialogWidth { get; }
    string? DialogMinHeight { get; }
    event EventHandler<bool?>? CloseRequested;
}

public abstract partial class DialogViewModelBase : ViewModelBase, IDialogViewModel
{
    public abstract string Title { get; }
    public virtual double DialogWidth => 420;
    public virtual string? DialogMinHeight => null;

    public event EventHandler<bool?>? CloseRequested;

    /// <summary>
    /// Does nothing when no host has subscribed to CloseRequested.
    /// </summary>
    protected void Close(bool? result) => CloseRequested?.Invoke(this, result);
}

/// <summary>
/// Boîte modale de confirmation ou d'information.
/// </summary>
public sealed partial class MessageDialogViewModel : DialogViewModelBase
{
    public override string Title { get; }
    public override double DialogWidth => 460;

    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }
    public MessageKind Kind { get; }

    public bool IsDanger => Kind == MessageKind.Danger;
    /// <summary>
    /// Question, Success and Danger each have their own glyph; any other kind gets the last one.
    /// </summary>
    public string Glyph => Kind switch
    {
        MessageKind.Question => "\uE9CE",
        MessageKind.Success => "\uE73E",
        MessageKind.Danger => "\uE7BA",
        _ => "\uE946"
    };
    /// <summary>
    /// Question shares the default color with every kind other than Success and Danger.
    /// </summary>
    public string Color => Kind switch
    {
        MessageKind.Success => "#16A34A",
        MessageKind.Danger => "#E11D48",
        _ => "#1E6BFF"
    };

    public MessageDialogViewModel(string title, string message, string confirmText,
        string? cancelText, MessageKind kind)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText!;
        Kind = kind;
    }

    [RelayCommand] private void Confirm() => Close(true);
    [RelayCommand] private void Cancel() => Close(false);
}
