/*
 * Shop-wide options that SettingsService stores as one JSON document. The initial values are the
 * defaults used when nothing is stored, and properties absent from stored JSON keep these defaults
 * when it is read back.
 */
namespace ElreRia.Application;

public sealed class ShopSettings
{
    public string ShopName { get; set; } = "Mon commerce";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? LogoPath { get; set; }
    public string Currency { get; set; } = "DA";
    // Impression ticket de caisse
    public string AccentColor { get; set; } = "#1E6BFF";
    /// <summary>
    /// SaveInternalAsync rejects any value other than 58 or 80.
    /// </summary>
    public int TicketWidthMm { get; set; } = 80;
    public bool PrintAutomatically { get; set; } = true;
    public string? PrinterName { get; set; }
    public string ReceiptFooter { get; set; } = "Merci de votre visite !";
    // Stock / expiration
    public bool LowStockAlerts { get; set; } = true;
    public bool ExpiryEnabled { get; set; }
    public int ExpiryAlertDays { get; set; } = 30;
    public bool BlockOutOfStockSales { get; set; }
    public int ScanDuplicateMs { get; set; } = 120;
    // Sauvegardes
    public bool AutoBackupEnabled { get; set; } = true;
    public int AutoBackupHours { get; set; } = 24;
    public int BackupKeepCount { get; set; } = 30;
    public string? BackupFolder { get; set; }
    /// <summary>
    /// Null until a value is stored.
    /// </summary>
    public DateTime? LastBackupAt { get; set; }
    // Étiquettes code-barres
    public string? LabelPrinterName { get; set; }
    public int LabelWidthMm { get; set; } = 50;
    public int LabelHeightMm { get; set; } = 30;
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<int> HiddenHomeCategoryIds { get; set; } = new();
}
