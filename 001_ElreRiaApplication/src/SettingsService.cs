/*
 * Keeps the shop settings as a single JSON document under the "Shop" key of the settings table,
 * and caches the deserialized object after the first read. SaveAsync checks the Settings
 * permission and then hands off to SaveInternalAsync, which validates, writes, audits when given a
 * user, refreshes the cache and raises Changed. The raw get and set methods read and write any key
 * directly, with no cache, permission check or event.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed class SettingsService : ServiceBase
{
    public SettingsService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    public event Action<ShopSettings>? Changed;

    private const string Key = "Shop";
    /// <summary>
    /// Held for the life of the singleton; only SaveInternalAsync replaces it, so a SetRawAsync on
    /// "Shop" is not seen by GetAsync once the cache is filled.
    /// </summary>
    private ShopSettings? _cache;

    public async Task<ShopSettings> GetAsync()
    {
        if (_cache != null) return _cache;
        await using var db = await DbAsync();
        var raw = (await db.Settings.FindAsync(Key))?.Value;
        // A missing row, or stored JSON that reads as null, falls back to default settings.
        _cache = raw == null ? new ShopSettings() : (JsonSerializer.Deserialize<ShopSettings>(raw) ?? new ShopSettings());
        return _cache;
    }

    public async Task SaveAsync(ShopSettings settings)
    {
        var user = Session.Require(Permission.Settings);
        await SaveInternalAsync(settings, user.Id);
    }

    /// <summary>Usage interne — autorisation déjà vérifiée par l'appelant.</summary>
    public async Task SaveInternalAsync(ShopSettings settings, int? userId = null)
    {
        // Only 58 or 80 passes; for example 76 throws before anything is written.
        if (settings.TicketWidthMm is not (58 or 80))
            throw new BusinessException("Format de ticket : 58 ou 80 mm.");
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(Key);
        if (row == null) db.Settings.Add(row = new AppSetting { Key = Key });
        row.Value = JsonSerializer.Serialize(settings);
        // The audit entry is written only when a user id is given.
        if (userId != null)
            db.Audit(userId, "Paramètres modifiés", null, Now);
        await db.SaveChangesAsync();
        // The cache and event are updated only after the save succeeds; the cache keeps the
        // caller's own instance.
        _cache = settings;
        Changed?.Invoke(settings);
    }

    public async Task<string?> GetRawAsync(string key)
    {
        await using var db = await DbAsync();
        return (await db.Settings.FindAsync(key))?.Value;
    }

    public async Task SetRawAsync(string key, string value)
    {
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(key);
        if (row == null) db.Settings.Add(row = new AppSetting { Key = key });
        row.Value = value;
        await db.SaveChangesAsync();
    }
}
