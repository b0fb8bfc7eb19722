/*
 * Handles owner setup, sign-in, changing one's own password, and the owner's management of
 * employee accounts and roles. Each method opens its own short-lived database context from the
 * factory and checks business rules, which throw BusinessException with a user-facing message.
 * Where relevant it adds an audit entry, then saves once at the end, so a rule that fails before
 * the save leaves nothing stored. Owner-only operations call Session.RequireOwner before touching
 * the database, and a successful LoginAsync signs the user into the shared session.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

/// <summary>
/// Form data for SaveUserAsync; on an update, a null or empty Password keeps the existing hash.
/// </summary>
public sealed record UserInput(string Username, string? DisplayName, string? Password, int? RoleId, Permission Permissions, decimal MaxDiscount, bool IsActive);

public sealed class AuthService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : ServiceBase(factory, session, clock)
{
    /// <summary>
    /// Reaching this many consecutive failures locks the account for one minute.
    /// </summary>
    public const int MaxFailedLogins = 5;

    public async Task<bool> HasOwnerAsync() { await using var db = await DbAsync(); return await db.Users.AnyAsync(u => u.IsOwner); }

    public async Task<User> CreateOwnerAsync(string username, string? displayName, string password)
    {
        await using var db = await DbAsync();
        // Only one owner may exist, so calling this again after setup is rejected.
        if (await db.Users.AnyAsync(u => u.IsOwner)) throw new BusinessException("Le propriétaire existe déjà.");
        ValidatePassword(password);
        // The owner gets the predefined role with this exact name and every permission, whatever
        // that role itself holds.
        var ownerRole = await db.Roles.FirstAsync(r => r.Name == "Propriétaire");
        var user = new User
        {
            Username = Required(username, "Nom d'utilisateur"),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            IsOwner = true,
            RoleId = ownerRole.Id,
            Permissions = Permission.All,
            MaxDiscount = 0,
            CreatedAt = Now
        };
        db.Users.Add(user);
        db.Audit(null, "Création propriétaire", user.Username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<User> LoginAsync(string username, string password)
    {
        await using var db = await DbAsync();
        var user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Username == username.Trim());
        // Unknown and deactivated accounts get the same message as a wrong password, so the reply
        // does not tell which usernames exist.
        if (user is null || !user.IsActive) throw new BusinessException("Identifiants incorrects.");
        // The lock is checked before the password, so attempts during a lock neither succeed nor
        // add to the failure count.
        if (user.LockedUntil is { } lockedUntil && lockedUntil > Now)
            throw new BusinessException($"Compte bloqué jusqu'à {lockedUntil:HH:mm:ss} après trop d'essais.");
        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            user.FailedLogins++;
            // Example: the fifth wrong password sets LockedUntil to now plus one minute and resets
            // the counter to 0, so once the lock expires, five more failures are needed to lock
            // again.
            if (user.FailedLogins >= MaxFailedLogins)
            {
                user.LockedUntil = Now.AddMinutes(1);
                user.FailedLogins = 0;
            }
            db.Audit(user.Id, "Échec connexion", null, Now);
            // Saved before throwing so the counter and the lock persist after the failed attempt.
            await db.SaveChangesAsync();
            throw new BusinessException("Identifiants incorrects.");
        }
        user.FailedLogins = 0;
        user.LockedUntil = null;
        user.LastLoginAt = Now;
        db.Audit(user.Id, "Connexion", null, Now);
        await db.SaveChangesAsync();
        Session.SignIn(user);
        return user;
    }

    public void Logout() => Session.SignOut();

    public async Task ChangeOwnPasswordAsync(string current, string next)
    {
        var me = Session.Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        await using var db = await DbAsync();
        // The user is read again through this context so that the new hash is saved.
        var user = await db.Users.FirstAsync(u => u.Id == me.Id);
        if (!PasswordHasher.Verify(current, user.PasswordHash)) throw new BusinessException("Mot de passe actuel incorrect.");
        ValidatePassword(next);
        user.PasswordHash = PasswordHasher.Hash(next);
        db.Audit(user.Id, "Changement mot de passe", null, Now);
        await db.SaveChangesAsync();
    }

    public async Task<List<User>> ListUsersAsync()
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        return await db.Users.Include(u => u.Role).OrderByDescending(u => u.IsOwner).ThenBy(u => u.Username).ToListAsync();
    }

    /// <summary>Crée (id nul) ou modifie un employé. Seul le propriétaire gère les comptes ; il ne peut
    /// jamais rester sans accès : son rôle Propriétaire garde toutes les permissions.</summary>
    public async Task<User> SaveUserAsync(int? id, UserInput input)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        var username = Required(input.Username, "Nom d'utilisateur");
        // On update the edited user is excluded, so keeping the same name is allowed; on creation
        // the id falls back to 0 for the comparison.
        if (await db.Users.AnyAsync(u => u.Username == username && u.Id != (id ?? 0)))
            throw new BusinessException("Ce nom d'utilisateur existe déjà.");
        NonNegative(input.MaxDiscount, "Plafond de remise");
        User user;
        if (id is null)
        {
            // A new account must have a password; on update an empty one means unchanged.
            if (string.IsNullOrEmpty(input.Password)) throw new BusinessException("Le mot de passe est obligatoire.");
            user = new User { CreatedAt = Now };
            db.Users.Add(user);
        }
        else
        {
            user = await db.Users.FirstOrDefaultAsync(u => u.Id == id) ?? throw new BusinessException("Utilisateur introuvable.");
            // The owner account can be edited but never deactivated.
            if (user.IsOwner && !input.IsActive)
                throw new BusinessException("Le compte propriétaire ne peut pas être désactivé.");
        }
        if (!string.IsNullOrEmpty(input.Password))
        {
            ValidatePassword(input.Password);
            user.PasswordHash = PasswordHasher.Hash(input.Password);
        }
        user.Username = username;
        user.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? username : input.DisplayName.Trim();
        // For the owner, role, permissions and active flag stay as they are, so the owner keeps
        // full access whatever the form sends; name, display name, password and discount cap still
        // apply.
        if (!user.IsOwner)
        {
            user.RoleId = input.RoleId;
            user.Permissions = input.Permissions;
            user.IsActive = input.IsActive;
        }
        user.MaxDiscount = input.MaxDiscount;
        db.Audit(owner.Id, id is null ? "Création employé" : "Modification employé", username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<List<Role>> ListRolesAsync()
    {
        await using var db = await DbAsync();
        return await db.Roles.OrderBy(r => r.Id).ToListAsync();
    }

    public async Task<Role> SaveRoleAsync(int? id, string name, Permission permissions)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        name = Required(name, "Nom du rôle");
        // Giving a role a name that another role already has, including the owner role's name,
        // fails here.
        if (await db.Roles.AnyAsync(r => r.Name == name && r.Id != (id ?? 0)))
            throw new BusinessException("Ce rôle existe déjà.");
        var role = id is null ? db.Roles.Add(new Role()).Entity : await db.Roles.FirstAsync(r => r.Id == id);
        // Checked on the stored name before renaming, so the owner role itself can never be
        // edited.
        if (role.Name == "Propriétaire")
            throw new BusinessException("Le rôle Propriétaire n'est pas modifiable.");
        role.Name = name;
        role.Permissions = permissions;
        db.Audit(owner.Id, "Rôle enregistré", name, Now);
        await db.SaveChangesAsync();
        return role;
    }

    /// <summary>Supprime un rôle personnalisé. Les rôles prédéfinis et les rôles attribués à des
    /// employés ne peuvent pas être supprimés.</summary>
    public async Task DeleteRoleAsync(int id)
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        var role = await db.Roles.FirstAsync(r => r.Id == id);
        // Refused for predefined roles and for roles still assigned to any user, so no user is
        // left pointing at a deleted role.
        if (role.IsSystem) throw new BusinessException("Les rôles prédéfinis ne peuvent pas être supprimés.");
        if (await db.Users.AnyAsync(u => u.RoleId == id))
            throw new BusinessException("Ce rôle est attribué à des employés.");
        db.Roles.Remove(role);
        await db.SaveChangesAsync();
    }

    private static void ValidatePassword(string password)
    {
        // The only rule is a minimum length of four characters.
        if (password.Length < 4)
            throw new BusinessException("Le mot de passe doit contenir au moins 4 caractères.");
    }
}
