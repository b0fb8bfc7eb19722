using ElreRia.Domain;

namespace ElreRia.Desktop.Services;

/// <summary>
/// Declares the permission a page view-model needs — the <see cref="Navigator"/> refuses
/// navigation to it without that permission.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RequiresPermissionAttribute : Attribute
{
    /// <summary>
    /// The Navigator reads only this attribute declared on the view-model class itself, not on any
    /// base class.
    /// </summary>
    public RequiresPermissionAttribute(Permission permission) => Permission = permission;
    public Permission Permission { get; }
}
