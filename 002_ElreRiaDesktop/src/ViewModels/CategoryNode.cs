using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Une catégorie avec ses sous-catégories (arborescence des rayons).</summary>
public sealed record CategoryNode(Category Category, IReadOnlyList<Category> Children);
