/*
 * Private records, each with one conversion method, turn user, company, branch and department data
 * into the app's AppUser, Company, Branch and Department types, copying values field by field.
 * Being nested and private inside the partial VehicleLogApiClient, they are reachable only from
 * that class's code, which calls the To... method to hand callers model objects instead of these
 * records.
 */
namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    /// <summary>
    /// Positional record whose property names follow the constructor parameters; ToAppUser copies
    /// RoleName into Role rather than a same-named property.
    /// </summary>
    private sealed record UserDto(
        int UserId,
        string FullName,
        string Email,
        string MobileNo,
        string UserLoginId,
        string RoleName,
        string CompanyName,
        string BranchName,
        string DepartmentName,
        bool IsActive,
        bool IsApproved,
        DateTime? DateOfBirth,
        DateTime? ExpiryDate,
        int? CompanyId,
        int? BranchId,
        int? DepartmentId,
        string? PermissionCsv,
        string? Password)
    {
        /// <summary>
        /// Password is the only field given a fallback: a null Password becomes "", so the returned
        /// AppUser never has a null Password, while PermissionCsv, the nullable ids and the dates
        /// stay null when absent.
        /// </summary>
        public AppUser ToAppUser() => new()
        {
            UserId = UserId,
            FullName = FullName,
            Email = Email,
            MobileNo = MobileNo,
            UserLoginId = UserLoginId,
            Role = RoleName,
            IsActive = IsActive,
            IsApproved = IsApproved,
            DateOfBirth = DateOfBirth,
            ExpiryDate = ExpiryDate,
            CompanyId = CompanyId,
            BranchId = BranchId,
            DepartmentId = DepartmentId,
            CompanyName = CompanyName,
            BranchName = BranchName,
            DepartmentName = DepartmentName,
            PermissionCsv = PermissionCsv,
            Password = Password ?? "",
        };
    }

    private sealed record CompanyDto(
        int CompanyId,
        string CompanyName,
        string Address,
        string Status)
    {
        /// <summary>
        /// Status is copied as the raw string, with no parsing or checking of its value.
        /// </summary>
        public Company ToCompany() => new()
        {
            CompanyId = CompanyId,
            CompanyName = CompanyName,
            Address = Address,
            Status = Status,
        };
    }

    private sealed record BranchDto(
        int BranchId,
        int CompanyId,
        string CompanyName,
        string BranchName,
        string Address,
        string Status)
    {
        /// <summary>
        /// CompanyName is copied alongside CompanyId, so the Branch carries its company's name
        /// without a separate lookup.
        /// </summary>
        public Branch ToBranch() => new()
        {
            BranchId = BranchId,
            CompanyId = CompanyId,
            CompanyName = CompanyName,
            BranchName = BranchName,
            Address = Address,
            Status = Status,
        };
    }

    /// <summary>
    /// BranchId is nullable here, unlike the ids in the other records, so a department can come
    /// with no branch id.
    /// </summary>
    private sealed record DepartmentDto(
        int DepartmentId,
        int CompanyId,
        string CompanyName,
        int? BranchId,
        string BranchName,
        string DepartmentName,
        string Status)
    {
        /// <summary>
        /// A null BranchId is copied through unchanged, not turned into zero.
        /// </summary>
        public Department ToDepartment() => new()
        {
            DepartmentId = DepartmentId,
            CompanyId = CompanyId,
            CompanyName = CompanyName,
            BranchId = BranchId,
            BranchName = BranchName,
            DepartmentName = DepartmentName,
            Status = Status,
        };
    }
}
