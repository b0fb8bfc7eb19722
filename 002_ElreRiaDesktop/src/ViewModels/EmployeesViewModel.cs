/*
 * Lets the owner manage employee accounts and roles through AuthService. Navigation loads both
 * lists only for the owner; anyone else gets a toast explaining the refusal. Create and edit open
 * editor dialogs taken from the service container. A dialog closed with true is followed by a
 * success toast and a full reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Desktop.Services;

namespace ElreRia.Desktop.ViewModels;

public sealed partial class EmployeesViewModel(AuthService auth, UserSession session)
    : ViewModelBase, INavigable
{
    public ObservableCollection<User> Users { get; } = [];
    public ObservableCollection<Role> Roles { get; } = [];
    public bool IsOwner => session.Current?.IsOwner ?? false;

    public Task OnNavigatedToAsync(object? parameter)
    {
        if (!IsOwner)
        {
            Toasts.Error("Accès réservé au propriétaire.");
            return Task.CompletedTask;
        }
        return LoadAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        var users = await auth.ListUsersAsync();
        var roles = await auth.ListRolesAsync();
        Users.Clear(); foreach (var u in users) Users.Add(u);
        Roles.Clear(); foreach (var r in roles) Roles.Add(r);
    });

    [RelayCommand] private Task NewUserAsync() => EditUserAsync(null);

    [RelayCommand]
    private async Task EditUserAsync(User? user)
    {
        if (!IsOwner) return;
        var dialog = App.Services.GetRequiredService<UserEditorViewModel>();
        // The editor gets the loaded roles to offer as choices; a null user means a new account.
        dialog.Load(user, Roles);
        if (Dialogs.Show(dialog) == true)
        {
            Toasts.Success(user is null ? "Employé créé." : "Employé enregistré.");
            await LoadAsync();
        }
    }

    [RelayCommand] private Task NewRoleAsync() => EditRoleAsync(null);

    [RelayCommand]
    private async Task EditRoleAsync(Role? role)
    {
        if (!IsOwner) return;
        // The owner role is matched by its name and is never opened in the editor.
        if (role?.Name == "Propriétaire")
        {
            Toasts.Warning("Le rôle Propriétaire n'est pas modifiable.");
            return;
        }
        var dialog = App.Services.GetRequiredService<RoleEditorViewModel>();
        dialog.Load(role);
        if (Dialogs.Show(dialog) == true)
        {
            Toasts.Success("Rôle enregistré.");
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteRoleAsync(Role role)
    {
        // System roles are ignored silently, with no confirmation and no toast.
        if (role.IsSystem) return;
        if (!Dialogs.Confirm("Supprimer le rôle", $"Supprimer le rôle « {role.Name} » ?",
                confirmText: "Supprimer", danger: true)) return;
        // Reloads only when RunAsync reports that the deletion succeeded.
        if (await RunAsync(() => auth.DeleteRoleAsync(role.Id), "Rôle supprimé."))
            await LoadAsync();
    }
}
