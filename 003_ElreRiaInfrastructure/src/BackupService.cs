/*
 * Creates, lists, prunes and restores copies of the SQLite database through the online backup API,
 * so a consistent copy can be taken while the application holds connections. Each new copy is
 * checked with DatabaseInitializer.IntegrityCheckAsync and deleted if the result is not "ok".
 * Restoring checks the chosen file's integrity and that it holds the Sales, Products and Users
 * tables, takes a safety copy of the current database, and then copies over it between two pool
 * clears.
 */
using Microsoft.Data.Sqlite;

namespace ElreRia.Infrastructure;

/// <summary>Sauvegardes cohérentes (SQLite Online Backup API) + rétention.</summary>
public sealed class BackupService
{
    private readonly AppPaths _paths;
    public BackupService(AppPaths paths) { _paths = paths; }

    /// <summary>Crée une sauvegarde horodatée. Retourne le chemin.</summary>
    public async Task<string> CreateBackupAsync(string tag = "manuelle", string? targetFolder = null)
    {
        var dir = targetFolder ?? _paths.BackupsDir;
        Directory.CreateDirectory(dir);
        // The millisecond timestamp keeps names distinct and in time order; the tag goes into the
        // name as given.
        var file = Path.Combine(dir, $"elreria_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.db");

        if (!File.Exists(_paths.DatabasePath))
            throw new InvalidOperationException("Aucune base de données à sauvegarder.");

        await Task.Run(() =>
        {
            // Pooling is off so that disposing really closes the file handles on both files.
            using var source = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
            using var dest = new SqliteConnection($"Data Source={file};Pooling=False");
            source.Open(); dest.Open();
            source.BackupDatabase(dest);
        });

        var check = await DatabaseInitializer.IntegrityCheckAsync(file);
        // A failed copy is removed so it does not remain among the backups.
        if (check != "ok") { File.Delete(file); throw new InvalidOperationException("Sauvegarde invalide : " + check); }
        return file;
    }

    /// <summary>Purge : garde les N plus récentes du dossier (celui des sauvegardes par défaut).</summary>
    public void Prune(int keep, string? folder = null)
    {
        var files = new DirectoryInfo(folder ?? _paths.BackupsDir).GetFiles("elreria_*.db")
            .OrderByDescending(f => f.CreationTimeUtc).ToList();
        // Even a keep of zero or less keeps the newest file; with keep=3 and five files, the two
        // oldest by creation time are deleted.
        foreach (var old in files.Skip(Math.Max(keep, 1)))
            old.Delete();
    }

    public IReadOnlyList<FileInfo> List() =>
        new DirectoryInfo(_paths.BackupsDir).GetFiles("elreria_*.db")
            .OrderByDescending(f => f.CreationTimeUtc).ToList();

    /// <summary>Restaure : vérifie la sauvegarde, sauvegarde l'actuelle, puis remplace.</summary>
    public async Task RestoreAsync(string backupFile)
    {
        var check = await DatabaseInitializer.IntegrityCheckAsync(backupFile);
        if (check != "ok") throw new InvalidOperationException("Fichier de sauvegarde corrompu : " + check);
        if (!await HasElreRiaSchemaAsync(backupFile))
            throw new InvalidOperationException("Ce fichier n'est pas une sauvegarde ElreRia.");

        // If this safety copy fails, the exception stops the restore before the current database
        // is overwritten.
        if (File.Exists(_paths.DatabasePath))
            await CreateBackupAsync("avant-restauration");

        // The application's connection string uses pooling, so pooled connections are released
        // before the file is overwritten, and again afterwards so that new connections open on the
        // restored content.
        SqliteConnection.ClearAllPools();
        await Task.Run(() =>
        {
            using var source = new SqliteConnection($"Data Source={backupFile};Mode=ReadOnly;Pooling=False");
            using var dest = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
            source.Open(); dest.Open();
            source.BackupDatabase(dest);
        });
        SqliteConnection.ClearAllPools();
    }

    private static async Task<bool> HasElreRiaSchemaAsync(string file)
    {
        await using var conn = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The count is 3 only when all three tables exist.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Sales','Products','Users')";
        var n = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return n == 3;
    }
}
