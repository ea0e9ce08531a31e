/*
 * Defines plain data models for a user and for the company, branch and department records it
 * belongs to. The user model derives its approval text, role flags and permission checks from its
 * stored fields, and each organisation model supplies its display text through ToString.
 */
using System.Linq;

namespace VEHICLELOGAPP;

public sealed class AppUser
{
    public int UserId { get; set; }
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string MobileNo { get; set; } = "";
    public string UserLoginId { get; set; } = "";
    public string Role { get; set; } = "Operator";
    public string Password { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsApproved { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Both flags must be true; a null ExpiryDate formats as empty, giving "Approved until " with
    /// no date.
    /// </summary>
    public string ApprovalStatus => IsApproved && IsActive ? $"Approved until {ExpiryDate:dd-MMM-yyyy}" : "Pending / Disapproved";
    public int? CompanyId { get; set; }
    public int? BranchId { get; set; }
    public int? DepartmentId { get; set; }
    public string CompanyName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string DepartmentName { get; set; } = "";
    public string PermissionCsv { get; set; } = "";
    public bool IsAdmin => Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts both the spaced and the unspaced spelling, ignoring case.
    /// </summary>
    public bool IsSubAdmin => Role.Equals("SubAdmin", StringComparison.OrdinalIgnoreCase) || Role.Equals("Sub Admin", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Administrators pass every check. Otherwise the CSV is split, trimmed and stripped of empty
    /// entries, and a case-insensitive match on the key or on ALL grants it; for example " trips,
    /// ,all" yields trips and all, so "reports" passes.
    /// </summary>
    public bool HasPermission(string key) => IsAdmin || PermissionCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(permission => permission.Equals(key, StringComparison.OrdinalIgnoreCase) || permission.Equals("ALL", StringComparison.OrdinalIgnoreCase));
}

public sealed class Company
{
    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = "";
    public string Address { get; set; } = "";
    public string Status { get; set; } = "Active";
    public override string ToString() => CompanyName;
}

public sealed class Branch
{
    public int BranchId { get; set; }
    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string Address { get; set; } = "";
    public string Status { get; set; } = "Active";
    public override string ToString() => $"{BranchName} - {CompanyName}";
}

public sealed class Department
{
    public int DepartmentId { get; set; }
    public int CompanyId { get; set; }
    public int? BranchId { get; set; }
    public string CompanyName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string DepartmentName { get; set; } = "";
    public string Status { get; set; } = "Active";
    /// <summary>
    /// The branch is left out when it is blank, giving just the department name.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(BranchName) ? DepartmentName : $"{DepartmentName} - {BranchName}";
}
