/*
 * Icon characters for navigation entries, each held as a one-character string constant.
 */
namespace ElreRia.Desktop.Ui;

/// <summary>Codes des icônes (police Segoe MDL2) utilisés dans la navigation.</summary>
public static class Glyphs
{
    /// <summary>
    /// Each value only shows the intended icon when drawn with the icon font named above; in any
    /// other font it appears as an ordinary or missing character.
    /// </summary>
    public const string Home = "\uE80F";
    public const string Cart = "\uE7BF";
    public const string Product = "\uE7B8";
    public const string Stock = "\uE8F1";
    public const string Purchase = "\uE719";
    public const string Supplier = "\uE806";
    public const string Customers = "\uE716";
    public const string Reports = "\uE9D2";
    public const string Employees = "\uE77B";
    public const string History = "\uE81C";
    public const string Settings = "\uE713";
    public const string Cash = "\uE8C7";
    public const string Category = "\uF0E2";
}
