using System.IO;

namespace ElreRia.Infrastructure;

/// <summary>Arborescence de C:\ProgramData\ELRERIA\.</summary>
public sealed class AppPaths
{
    /// <summary>
    /// Root resolution order is the explicit argument, then the ELRERIA_DATA_DIR environment
    /// variable, then the common application data folder; all four subfolders are created at once
    /// so later file access can assume they exist.
    /// </summary>
    public AppPaths(string? root = null)
    {
        Root = root
            ?? Environment.GetEnvironmentVariable("ELRERIA_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ELRERIA");
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(BackupsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ImagesDir);
    }

    public string Root { get; }
    public string DataDir => Path.Combine(Root, "data");
    public string DatabasePath => Path.Combine(DataDir, "elreria.db");
    public string BackupsDir => Path.Combine(Root, "backups");
    public string LogsDir => Path.Combine(Root, "logs");
    public string ImagesDir => Path.Combine(Root, "images");
    public string LicensePath => Path.Combine(DataDir, "license.modaclic");
    public string ClockAnchorPath => Path.Combine(DataDir, "clock.anchor");

    /// <summary>
    /// Foreign keys are switched on per connection here because SQLite leaves them off by default.
    /// </summary>
    public string ConnectionString => $"Data Source={DatabasePath};Foreign Keys=True;Pooling=True";
}
