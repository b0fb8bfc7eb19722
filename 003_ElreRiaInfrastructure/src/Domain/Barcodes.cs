namespace ElreRia.Domain;

public static class Barcodes
{
    /// <summary>Scanners may add a prefix, suffix or line feed; only the printable code is kept.</summary>
    public static string NormalizeScan(string raw) =>
        new string(raw.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
}
