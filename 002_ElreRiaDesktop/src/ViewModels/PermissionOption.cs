/*
 * Turns the permission catalog into checkable rows and back. All builds one row per catalog entry,
 * pre-checked from a permission value, and Combine ORs the checked rows back into a single value,
 * giving None when nothing is checked.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Ligne de la matrice des droits.</summary>
public sealed partial class PermissionOption : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public PermissionOption(Permission permission, string label)
    {
        Permission = permission;
        Label = label;
    }

    public Permission Permission { get; }

    public string Label { get; }

    /// <summary>Toutes les lignes du catalogue des droits, cochées selon
    /// <paramref name="selected"/>.</summary>
    public static ObservableCollection<PermissionOption> All(Permission selected)
    {
        // A row is checked only when every bit of its permission is in selected: with selected =
        // A|B, a row for A is checked but a row for A|C is not.
        return new ObservableCollection<PermissionOption>(
            PermissionCatalog.Items.Select(((Permission, string) i) => new PermissionOption(i.Item1, i.Item2)
            {
                IsChecked = (selected & i.Item1) == i.Item1
            }));
    }

    /// <summary>Réunit les droits cochés.</summary>
    public static Permission Combine(IEnumerable<PermissionOption> options)
    {
        return options.Where((PermissionOption o) => o.IsChecked).Aggregate(Permission.None, (Permission acc, PermissionOption o) => acc | o.Permission);
    }
}
