/*
 * Holds the account signed in on this till and answers permission checks against it. SignIn and
 * SignOut replace the current user, and the Require methods return that user or throw.
 */
using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>The account signed in on this till.</summary>
public sealed class UserSession
{
    public User? Current { get; private set; }

    public void SignIn(User user) => Current = user;

    public void SignOut() => Current = null;

    /// <summary>
    /// Answers false, rather than throwing, when no one is signed in.
    /// </summary>
    public bool Has(Permission p) => Current?.Has(p) == true;

    /// <summary>
    /// Tells apart "nobody signed in" from "signed in without this right", and returns the user so
    /// callers can use it.
    /// </summary>
    public User Require(Permission p)
    {
        var user = Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        return user.Has(p) ? user : throw new PermissionDeniedException("Vous n'avez pas les droits pour cette action.");
    }

    /// <summary>
    /// Checks the owner flag, not any permission.
    /// </summary>
    public User RequireOwner()
    {
        var user = Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        return user.IsOwner ? user : throw new PermissionDeniedException("Action réservée au propriétaire.");
    }
}
