namespace ElreRia.Licensing;

public enum LicenseDocumentKind { License, Revocation }

public enum LicenseStatus { Valid, Missing, Invalid, WrongMachine, Revoked, ClockTampered, NotYetValid, Expired, TrialExpired }

/// <summary>Signed content of a .modaclic file: a licence for one machine, or the revocation of one.</summary>
public sealed class LicenseData
{
    public Guid LicenseId { get; set; }
    public LicenseDocumentKind Kind { get; set; }
    public Guid? RevokedLicenseId { get; set; }
    public string ShopName { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string MachineCode { get; set; } = "";
    public string Edition { get; set; } = "";
    public DateOnly StartDate { get; set; }
    public DateOnly ExpiryDate { get; set; }
    public bool IsLifetime { get; set; }
    public DateTime IssuedAtUtc { get; set; }

    public string ExpiryLabel => IsLifetime ? "à vie" : $"expire le {ExpiryDate:dd/MM/yyyy}";
}

/// <summary>
/// Data stays set for WrongMachine, Revoked, ClockTampered, NotYetValid and Expired, so DaysLeft
/// can be negative. Example: expiry on the 10th with a local date of the 12th gives -2.
/// </summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseData? Data)
{
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>
    /// The default arm covers TrialExpired and any status without an arm of its own.
    /// </summary>
    public string Message => Status switch
    {
        LicenseStatus.Valid when Data?.Edition == "Essai" => $"Version d'essai valable jusqu'au {Data.ExpiryDate:dd/MM/yyyy}.",
        LicenseStatus.Valid => "Licence valide.",
        LicenseStatus.Missing => "Aucune licence installée. Importez votre fichier de licence.",
        LicenseStatus.Invalid => "Fichier de licence invalide : signature incorrecte ou fichier modifié.",
        LicenseStatus.WrongMachine => "Cette licence a été émise pour un autre poste.",
        LicenseStatus.Revoked => "Cette licence a été révoquée.",
        LicenseStatus.ClockTampered => "La date de l'ordinateur a été reculée. Remettez l'horloge à l'heure.",
        LicenseStatus.NotYetValid => "Cette licence n'est pas encore valable.",
        LicenseStatus.Expired => "La licence a expiré. Importez une nouvelle licence.",
        _ => "La période d'essai est terminée. Importez votre fichier de licence.",
    };

    /// <summary>Days left until the expiry date, counted on calendar dates.</summary>
    public int? DaysLeft(DateTime localNow) =>
        Data is null ? null : Data.ExpiryDate.DayNumber - DateOnly.FromDateTime(localNow).DayNumber;
}
