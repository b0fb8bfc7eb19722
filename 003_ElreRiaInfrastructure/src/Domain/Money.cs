using System.Globalization;

namespace ElreRia.Domain;

public static class Money
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Cent rounding, midpoint away from zero as a till does.</summary>
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Format(decimal value, string currency) => value.ToString("N2", French) + " " + currency;
}
