using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreRia.Licensing;

/// <summary>
/// The licence file is "Base64(UTF-8 JSON).Base64(signature)", signed with ECDSA P-256 / SHA-256. Only
/// the public key ships with the program.
/// </summary>
public static class LicenseCodec
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The data, only when the signature holds; null for anything else.</summary>
    public static LicenseData? Verify(string? content, string publicKeyPem)
    {
        // Trim drops a trailing newline from the file. Null, or any count of dots other than one,
        // yields null.
        var parts = content?.Trim().Split('.');
        if (parts is not { Length: 2 }) return null;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // VerifyData defaults to the fixed-width r||s signature form. The second call also
            // accepts a DER-encoded signature, so files from a signer producing either form
            // verify.
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                && !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            return JsonSerializer.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload), Json);
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    public static LicenseCheck Validate(string? content, string machineCode, DateTime nowUtc, DateTime? lastSeenUtc,
        IReadOnlyCollection<Guid> revoked, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(content)) return new(LicenseStatus.Missing, null);
        var data = Verify(content, publicKeyPem);
        if (data is null || data.Kind != LicenseDocumentKind.License) return new(LicenseStatus.Invalid, null);
        // Start and expiry compare against the local calendar day, so a licence stays valid
        // through its whole expiry day.
        var today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        var status =
            !string.Equals(data.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase) ? LicenseStatus.WrongMachine
            : revoked.Contains(data.LicenseId) ? LicenseStatus.Revoked
            : lastSeenUtc is { } seen && nowUtc < seen.AddHours(-2) ? LicenseStatus.ClockTampered
            : today < data.StartDate ? LicenseStatus.NotYetValid
            : !data.IsLifetime && today > data.ExpiryDate ? LicenseStatus.Expired
            : LicenseStatus.Valid;
        return new(status, data);
    }
}
