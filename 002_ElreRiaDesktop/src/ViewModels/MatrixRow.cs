using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;
using Color = ElreRia.Domain.Color;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Ligne de la grille : un coloris (ou « sans couleur ») et ses cellules par taille.</summary>
public sealed record MatrixRow(ColorOption Color, IReadOnlyList<MatrixCell> Cells);
