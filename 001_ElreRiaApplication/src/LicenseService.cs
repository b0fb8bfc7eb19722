/*
 * Works out the license state. CheckAsync reads the license file if there is one. With no file and
 * TrialDays set, it runs the built-in trial; otherwise LicenseCodec.Validate gets the content with
 * the machine code, the UTC now, the latest last-seen time and the revoked ids. A valid result
 * moves the last-seen anchor forward in both settings and an HMAC-signed file, and the later of
 * the two is used, so a clock moved backwards can be seen. ImportAsync verifies a document's
 * signature, then either stores a revocation or writes a validated license, and re-runs
 * CheckAsync.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using ElreRia.Licensing;

namespace ElreRia.Application;

/// <summary>
/// État de la licence + détection de recul d'horloge.<para/>
/// Ancres : dernière date vue mirrorée dans les Settings et dans un fichier HMAC — la plus récente prévaut.
/// </summary>
public sealed class LicenseService(AppPaths paths, SettingsService settings, TimeProvider clock)
{
    private const string LastSeenKey = "License.LastSeenUtc";
    private const string RevokedKey = "License.Revoked";

    private readonly AppPaths _paths = paths;
    private readonly SettingsService _settings = settings;
    private readonly TimeProvider _clock = clock;
    private string? _machineCode;

    /// <summary>Clé publique PEM embarquée.</summary>
    public string PublicKeyPem { get; init; } =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+JCEcqToNMqbZzFQzlhao4Dd33O+\nGEkZ+EoNVSKdufYh1Gr7UOVEYUEa5AYUBOSc9Sr/VWhX6BDWfdQBh4Jm6A==\n-----END PUBLIC KEY-----";

    /// <summary>Empreinte de la machine.</summary>
    public Func<string> MachineCodeProvider { get; init; } = MachineFingerprint.Compute;

    /// <summary>
    /// Computed on first access and kept for the life of the instance. It is also part of the HMAC
    /// key, so anchors written on another machine fail verification.
    /// </summary>
    public string MachineCode => _machineCode ??= MachineCodeProvider();

    /// <summary>
    /// Set only by CheckAsync, which ImportAsync also calls. It is null until the first check.
    /// </summary>
    public LicenseCheck? Current { get; private set; }

    /// <summary>Version d'essai en jours (30 par défaut), ou <see langword="null"/> : pas d'essai — on demande la licence.</summary>
    public int? TrialDays { get; init; } = 30;

    /// <summary>Édition de la version d'essai.</summary>
    public const string TrialEdition = "Essai";
    private const string TrialStartKey = "License.TrialStartUtc";

    public async Task<LicenseCheck> CheckAsync()
    {
        string? content = File.Exists(_paths.LicensePath)
            ? await File.ReadAllTextAsync(_paths.LicensePath)
            : null;
        var now = _clock.GetUtcNow().UtcDateTime;
        var lastSeen = await LastSeenAsync();
        // With no file and TrialDays null, the null content still goes to Validate, so
        // LicenseCodec decides that case.
        LicenseCheck check = content is null && TrialDays is { } trialDays
            ? await TrialAsync(trialDays, now, lastSeen)
            : LicenseCodec.Validate(content, MachineCode, now, lastSeen, await RevokedAsync(), PublicKeyPem);
        // Only a valid check moves the anchor, and only forward. A clock set earlier than lastSeen
        // never lowers it.
        if (check.IsValid && (lastSeen is null || now > lastSeen))
        {
            await SaveLastSeenAsync(now);
        }
        Current = check;
        return check;
    }

    /// <summary>Installe (après validation) un fichier .lic, ou enregistre une révocation.</summary>
    public async Task<LicenseCheck> ImportAsync(string file)
    {
        var content = await File.ReadAllTextAsync(file);
        var data = LicenseCodec.Verify(content, PublicKeyPem)
            ?? throw new BusinessException("Fichier de licence invalide : signature incorrecte ou fichier modifié.");
        if (data.Kind == LicenseDocumentKind.Revocation)
        {
            // Révocation : on n'écrit PAS de licence — juste la marque persistée en base.
            if (data.RevokedLicenseId is { } revokedId)
            {
                // New ids are appended to the stored list and duplicates are removed, so importing
                // the same revocation twice keeps the id once. The ';' separator matches the
                // parser in RevokedAsync.
                var ids = (await RevokedAsync()).Append(revokedId).Distinct();
                await _settings.SetRawAsync(RevokedKey, string.Join(';', ids));
            }
            // Re-checking at once makes Current reflect the updated revocation list.
            return await CheckAsync();
        }
        var now = _clock.GetUtcNow().UtcDateTime;
        // The file is validated against the current anchors before it is written, so a file that
        // fails never replaces the installed license. Validate's message goes to the user.
        var validated = LicenseCodec.Validate(content, MachineCode, now, await LastSeenAsync(), await RevokedAsync(), PublicKeyPem);
        if (!validated.IsValid)
        {
            throw new BusinessException(validated.Message);
        }
        await File.WriteAllTextAsync(_paths.LicensePath, content);
        return await CheckAsync();
    }

    private async Task<IReadOnlyCollection<Guid>> RevokedAsync()
    {
        var raw = await _settings.GetRawAsync(RevokedKey);
        // Empty segments, such as one left by a trailing ';', are dropped. Each other segment goes
        // through Guid.Parse, which throws on text that is not a GUID.
        return raw is null ? [] : [.. raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse)];
    }

    private async Task<DateTime?> LastSeenAsync()
    {
        DateTime? best = null;
        var raw = await _settings.GetRawAsync(LastSeenKey);
        if (raw is not null && long.TryParse(raw, out var ticks))
        {
            best = new DateTime(ticks, DateTimeKind.Utc);
        }
        if (File.Exists(_paths.ClockAnchorPath))
        {
            var parts = (await File.ReadAllTextAsync(_paths.ClockAnchorPath)).Split('|');
            // The file counts only if it has exactly two '|'-separated parts and its HMAC of the
            // ticks matches. Otherwise it is ignored and the settings value alone is used.
            if (parts.Length == 2 && parts[1] == Hmac(parts[0]) && long.TryParse(parts[0], out var fileTicks))
            {
                var fileDate = new DateTime(fileTicks, DateTimeKind.Utc);
                if (best is null || fileDate > best)
                {
                    best = fileDate;
                }
            }
        }
        return best;
    }

    private async Task SaveLastSeenAsync(DateTime nowUtc)
    {
        // Ticks are written in invariant culture so that both readers parse them back as plain
        // digits.
        var ticks = nowUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        await _settings.SetRawAsync(LastSeenKey, ticks);
        await File.WriteAllTextAsync(_paths.ClockAnchorPath, $"{ticks}|{Hmac(ticks)}");
    }

    private async Task<LicenseCheck> TrialAsync(int days, DateTime nowUtc, DateTime? lastSeen)
    {
        // Ancres croisées (Settings + trial.anchor) : le plus ancien des deux prévaut.
        DateTime? start = null;
        var raw = await _settings.GetRawAsync(TrialStartKey);
        if (raw is not null && long.TryParse(raw, out var t))
        {
            start = new DateTime(t, DateTimeKind.Utc);
        }
        var anchorPath = Path.Combine(_paths.DataDir, "trial.anchor");
        if (File.Exists(anchorPath))
        {
            var parts = (await File.ReadAllTextAsync(anchorPath)).Split('|');
            // Here the earliest valid start wins, the reverse of the last-seen rule. The "trial|"
            // prefix in the HMAC input means a clock-anchor line does not verify as a trial
            // anchor.
            if (parts.Length == 2 && parts[1] == Hmac("trial|" + parts[0]) && long.TryParse(parts[0], out var anchorTicks) && (start is null || anchorTicks < start.Value.Ticks))
            {
                start = new DateTime(anchorTicks, DateTimeKind.Utc);
            }
        }
        // On the first run, the trial starts now and both anchors are written.
        if (start is null)
        {
            start = nowUtc;
            var ticks = nowUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            await _settings.SetRawAsync(TrialStartKey, ticks);
            await File.WriteAllTextAsync(anchorPath, ticks + "|" + Hmac("trial|" + ticks));
        }
        // Days are counted as local calendar dates. A 30-day trial starting on day D has
        // ExpiryDate D+29, because the expiry is the start plus (days - 1).
        var startDate = DateOnly.FromDateTime(start.Value.ToLocalTime());
        var data = new LicenseData
        {
            ShopName = "Version d'essai",
            OwnerName = "",
            MachineCode = MachineCode,
            StartDate = startDate,
            ExpiryDate = startDate.AddDays(days - 1),
            IssuedAtUtc = start.Value,
            Edition = TrialEdition,
        };
        // The status below checks for a clock rollback before expiry, with two hours of slack.
        // Being 3 hours before lastSeen or before the trial start gives ClockTampered, while 1
        // hour before does not. Otherwise, a local date past ExpiryDate gives TrialExpired.
        var today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        // Recul d'horloge : par rapport à la dernière date vue, puis au début de l'essai.
        LicenseStatus status = lastSeen is { } seen && nowUtc < seen.AddHours(-2)
            ? LicenseStatus.ClockTampered
            : nowUtc < start.Value.AddHours(-2)
                ? LicenseStatus.ClockTampered
                : today > data.ExpiryDate ? LicenseStatus.TrialExpired : LicenseStatus.Valid;
        return new LicenseCheck(status, data);
    }

    /// <summary>
    /// The key joins a fixed prefix with the machine code. The output is uppercase hex, which both
    /// anchor readers compare as a string.
    /// </summary>
    private string Hmac(string value) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("ELRERIA-anchor|" + MachineCode), Encoding.UTF8.GetBytes(value)));
}
