namespace ElreRia.Domain;

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsOwner { get; set; }
    public bool IsActive { get; set; } = true;
    public int? RoleId { get; set; }
    public Role? Role { get; set; }
    /// <summary>The account's own rights; a role is a template copied here when the account is saved.</summary>
    public Permission Permissions { get; set; }
    public decimal MaxDiscount { get; set; }
    public int FailedLogins { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool Has(Permission p) => IsOwner || (Permissions & p) == p;
}

public sealed class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Permission Permissions { get; set; }
    public bool IsSystem { get; set; }
}

public sealed class AuditEntry
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public string Action { get; set; } = "";
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Running number per prefix and year ("V2026").</summary>
public sealed class Counter
{
    public string Name { get; set; } = "";
    public int Value { get; set; }
}

public sealed class AppSetting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
