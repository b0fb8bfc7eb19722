using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Grille de tailles proposée à la saisie d'un produit, avec son libellé.</summary>
public sealed record GridKindOption(SizeGridKind Value, string Label)
{
    /// <summary>
    /// The list order is the order offered at product entry; each label is the text shown for its
    /// grid kind.
    /// </summary>
    public static IReadOnlyList<GridKindOption> All { get; } =
    [
        new(SizeGridKind.Clothing, "Vêtements"),
        new(SizeGridKind.Shoes, "Chaussures"),
        new(SizeGridKind.Kids, "Enfant"),
        new(SizeGridKind.Suits, "Costumes"),
        new(SizeGridKind.OneSize, "Taille unique"),
        new(SizeGridKind.Custom, "Autre")
    ];
}
