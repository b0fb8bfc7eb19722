using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

/// <summary>What every service shares: a short-lived context per call, the signed-in user, the clock and
/// the input rules.</summary>
public abstract class ServiceBase(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock)
{
    protected UserSession Session { get; } = session;

    /// <summary>Local shop time: days, numbers and reports follow the shop's calendar.</summary>
    protected DateTime Now => clock.GetLocalNow().DateTime;

    protected Task<ElreRiaDbContext> DbAsync() => factory.CreateDbContextAsync();

    protected static string Required(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? throw new BusinessException($"{field} : champ obligatoire.") : value.Trim();

    protected static void NonNegative(decimal value, string field)
    {
        if (value < 0) throw new BusinessException($"{field} : la valeur ne peut pas être négative.");
    }

    protected static void Whole(decimal value, string field)
    {
        if (value != decimal.Truncate(value)) throw new BusinessException($"{field} : nombre entier attendu.");
    }
}
