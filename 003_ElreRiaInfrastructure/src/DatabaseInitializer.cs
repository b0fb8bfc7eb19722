/*
 * Brings the database to the latest migration at startup, switches it to WAL journaling and then
 * runs SeedAsync. A backup tagged "avant-migration" is taken only when an existing, non-empty
 * database file has pending migrations. It also offers a static read-only integrity check that
 * BackupService uses.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;

namespace ElreRia.Infrastructure;

/// <summary>Migrations + données de départ, appliquées au démarrage de l'application.</summary>
public sealed partial class DatabaseInitializer
{
    private readonly IDbContextFactory<ElreRiaDbContext> _factory;
    private readonly AppPaths _paths;
    private readonly BackupService _backups;

    public DatabaseInitializer(IDbContextFactory<ElreRiaDbContext> factory, AppPaths paths, BackupService backups)
    {
        _factory = factory; _paths = paths; _backups = backups;
    }

    public async Task InitializeAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Sauvegarde de sécurité automatique avant les migrations potentielles.
        if (File.Exists(_paths.DatabasePath) && new FileInfo(_paths.DatabasePath).Length > 0)
        {
            // A missing or empty file is skipped because there is nothing to protect.
            var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
            if (pending.Count > 0)
                await _backups.CreateBackupAsync("avant-migration");
        }

        await db.Database.MigrateAsync();
        // SQLite stores WAL mode in the database file, so it persists after this call.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");

        await SeedAsync(db);
    }

    /// <summary>
    /// Inclusive range as strings: R(36, 42, 2) gives (42-36)/2+1 = 4 items, "36" to "42"; R(1, 4,
    /// 2) stops at "3".
    /// </summary>
    internal static string[] R(int from, int to, int step = 1) =>
        Enumerable.Range(0, (to - from) / step + 1).Select(i => (from + i * step).ToString()).ToArray();

    /// <summary>Contrôle d'intégrité SQLite.</summary>
    public static async Task<string> IntegrityCheckAsync(string dbPath)
    {
        await using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var res = await cmd.ExecuteScalarAsync();
        // Only the first row is read; a healthy database returns "ok", and a null result becomes
        // "erreur".
        return (string)(res ?? "erreur");
    }
}

/// <summary>Utilisé par "dotnet ef".</summary>
public sealed class DesignTimeFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<ElreRiaDbContext>
{
    /// <summary>
    /// Used only by design-time tooling, on a fixed relative file rather than the AppPaths
    /// database.
    /// </summary>
    public ElreRiaDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<ElreRiaDbContext>().UseSqlite("Data Source=design.db").Options);
}
