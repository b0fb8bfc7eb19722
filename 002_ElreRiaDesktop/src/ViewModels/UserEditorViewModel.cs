/*
 * Backs the dialog that creates or edits a user account. Load fills the role list and the
 * permission rows from the account, a change of SelectedRole reapplies that role's permissions to
 * the rows, and SaveAsync validates the form, builds a UserInput and passes it to AuthService.
 * Owner accounts keep their stored username, role, permissions and discount ceiling; only the
 * display name and password come from the form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;
using System.Collections.ObjectModel;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Création / modification d'un compte et de ses droits, rôles inclus.
/// Cocher un rôle recharge les droits qu'il porte ; on peut ensuite ajuster
/// individuellement n'importe quel droit.</summary>
public sealed partial class UserEditorViewModel : DialogViewModelBase
{
    private readonly AuthService _auth;

    /// <summary>
    /// Account being edited, null for a new one; IsNew, IsOwnerAccount and Title are all derived
    /// from it.
    /// </summary>
    private User? _user;

    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private Role? _selectedRole;

    [ObservableProperty]
    private string _maxDiscountText = "0";

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private string? _error;

    public UserEditorViewModel(AuthService auth)
    {
        _auth = auth;
        Roles = new ObservableCollection<Role>();
        Options = new ObservableCollection<PermissionOption>();
        _username = "";
        _displayName = "";
        _password = "";
        _maxDiscountText = "0";
        _isActive = true;
    }

    public override string Title => _user != null ? (!_user.IsOwner ? "Modifier l'employé" : "Compte propriétaire") : "Nouvel employé";

    public override double DialogWidth => 760.0;

    public ObservableCollection<Role> Roles { get; }

    /// <summary>Droits affichés, cochés selon le compte édité.</summary>
    public ObservableCollection<PermissionOption> Options { get; private set; }

    public bool IsNew => _user == null;

    public bool IsOwnerAccount => _user?.IsOwner ?? false;

    public bool CanEditRights => !IsOwnerAccount;

    public string PasswordHint => (!IsNew ? "Nouveau mot de passe (laisser vide = inchangé)" : "Mot de passe *");

    public void Load(User? user, IEnumerable<Role> roles)
    {
        _user = user;
        // The role named "Propriétaire" is offered only when editing an owner account. Roles is
        // appended to and never cleared, so calling Load twice lists every role twice.
        foreach (Role item in roles.Where((Role r) => r.Name != "Propriétaire" || (user?.IsOwner ?? false)))
        {
            Roles.Add(item);
        }

        Options = PermissionOption.All(user?.Permissions ?? Permission.None);
        if (user == null)
        {
            // For a new user this assignment fires OnSelectedRoleChanged, so the rows take the
            // first role's permissions.
            SelectedRole = Roles.FirstOrDefault();
            return;
        }

        Username = user.Username;
        DisplayName = user.DisplayName;
        // Formatted with at most two decimals in the current culture, so 15.00m becomes "15".
        MaxDiscountText = user.MaxDiscount.ToString("0.##");
        IsActive = user.IsActive;
        // Writing the backing field skips OnSelectedRoleChanged, which would replace the account's
        // own permissions with the role's. The notification is then raised by hand so the view
        // still shows the role.
        _selectedRole = Roles.FirstOrDefault((Role r) => r.Id == user.RoleId);
        OnPropertyChanged("SelectedRole");
    }

    public User? Saved { get; private set; }

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        if (!ImportService.TryParseDecimal(MaxDiscountText, out decimal md) || md < 0m)
        {
            Error = "Plafond de remise invalide.";
        }
        else if (IsNew && string.IsNullOrEmpty(Password))
        {
            Error = "Le mot de passe est obligatoire.";
        }
        else
        {
            // For an owner account the stored values win and the account is forced active. An
            // empty password on an existing account is passed on as it is, which the hint
            // describes as leaving it unchanged.
            UserInput input = IsOwnerAccount
                ? new UserInput(_user!.Username, DisplayName, Password, _user.RoleId, _user.Permissions, _user.MaxDiscount, true)
                : new UserInput(Username, DisplayName, Password, SelectedRole?.Id, PermissionOption.Combine(Options), md, IsActive);
            try
            {
                IsBusy = true;
                Saved = await _auth.SaveUserAsync(_user?.Id, input);
                Close(true);
            }
            catch (BusinessException ex)
            {
                Error = ex.Message;
            }
            catch (Exception ex)
            {
                Error = "Enregistrement impossible : " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Close(false);
    }

    /// <summary>Changer de rôle recharge les droits qu'il porte : c'est
    /// un raccourci, pas une contrainte — chaque droit reste réglable.</summary>
    partial void OnSelectedRoleChanged(Role? value)
    {
        if (value == null)
        {
            return;
        }

        foreach (PermissionOption item in Options)
        {
            // A row ends up checked only if the role holds all of its bits, so earlier manual
            // ticks are overwritten; a null role leaves the rows untouched.
            item.IsChecked = (value.Permissions & item.Permission) == item.Permission;
        }
    }
}
