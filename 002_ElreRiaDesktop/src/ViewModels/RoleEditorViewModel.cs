/*
 * Edits a role's name and its permissions. Load fills the fields from an existing role, or from
 * defaults for a new one. Saving hands the name and the combined permission options to
 * AuthService.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Création / modification d'un rôle : son nom et les droits qu'il porte.</summary>
public sealed partial class RoleEditorViewModel(AuthService auth) : DialogViewModelBase
{
    private Role? _role;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _error;

    public ObservableCollection<PermissionOption> Options { get; private set; } = [];

    public override string Title => _role is null ? "Nouveau rôle" : "Modifier le rôle";
    public override double DialogWidth => 560;

    /// <summary>
    /// A null role means a new role with no rights. Options is replaced by a new collection, and
    /// its setter raises no change, so the view is told here.
    /// </summary>
    public void Load(Role? role)
    {
        _role = role;
        Name = role?.Name ?? "";
        Options = PermissionOption.All(role?.Permissions ?? Permission.None);
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        // A null id asks for creation. A business error is shown in the dialog, which stays open
        // so the entry can be corrected.
        try { await auth.SaveRoleAsync(_role?.Id, Name, PermissionOption.Combine(Options)); }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
