// Stand-in for the Vehicle Log API (the real server is not in the repo): the JSON shapes, as the app's
// VehicleLogApiClient sends and reads them (web defaults, so property names are camelCase).
namespace VehicleLogApi;

// Requests
public sealed record LoginRequest(string? UserLoginId, string? Password);
public sealed record RegisterRequest(string? FullName, string? MobileNo, string? UserLoginId, string? Password, DateTime? DateOfBirth);
public sealed record ApprovalRequest(DateTime? ExpiryDate, string? RoleName, int? CompanyId, int? BranchId, int? DepartmentId, string? PermissionCsv);
public sealed record AccessUpdateRequest(string? RoleName, int? CompanyId, int? BranchId, int? DepartmentId, string? PermissionCsv,
    DateTime? ExpiryDate, bool? IsApproved, bool? IsActive);
public sealed record ChangePasswordRequest(int UserId, string? OldPassword, string? NewPassword);
public sealed record ActivityLogRequest(int? UserId, string? UserLoginId, string? UserName, string? FormName, string? ActionName,
    string? EntityName, int? EntityId, string? Description);
public sealed record CompanyRequest(string? CompanyName, string? Address, string? Status);
public sealed record BranchRequest(int CompanyId, string? BranchName, string? Address, string? Status);
public sealed record DepartmentRequest(int CompanyId, int? BranchId, string? DepartmentName, string? Status);
public sealed record VehicleRequest(string? VehicleNo, string? VehicleType, string? FuelType, string? Status, int? CreatedByUserId);
public sealed record DriverRequest(string? DriverName, string? MobileNo, string? LicenseNo, string? AccountName, string? AccountNo,
    string? BankName, string? BankBranch, string? IfscCode, string? IdProofImageBase64, string? LicenseImageBase64, string? Status);
public sealed record MappingRequest(int VehicleId, int DriverId, string? RouteName, DateTime? AssignedOn, string? Status);
public sealed record MappingStatusRequest(string? Status);
public sealed record AssignmentRequest(int UserId, int VehicleId, bool IsActive);
public sealed record RegisterSettingsRequest(int StartHour);
public sealed record LogRequest(int VehicleId, int DriverId, int? EnteredByUserId, DateTime LogDate, decimal StartKm, decimal EndKm,
    string? RouteName, string? Remarks);
public sealed record TripOpenRequest(string? BiltyNo, int VehicleId, string? TransporterName, int DriverId, int? UserId,
    decimal DieselQty, decimal DieselAmount, decimal Expenses, decimal OdometerReading, string? CurrentLocation, string? StartLocation, string? Remark);
public sealed record TripEntryRequest(int? UserId, decimal DieselQty, decimal DieselAmount, decimal Expenses, decimal OdometerReading,
    string? CurrentLocation, string? Remark);
public sealed record TripCloseRequest(int? UserId, DateTime? EndDateTime, decimal OdometerReading, string? EndLocation, string? Remark);
public sealed record TripDeleteRequest(int? UserId, string? Remark);

// Queries shared by the trip list and the trip fuel/expenses report
public sealed record TripFilter(string? Status, DateTime? FromDate, DateTime? ToDate, int? VehicleId, string? Transporter, string? BiltyNo, int? UserId);

// Responses
public sealed record UserDto(int UserId, string FullName, string Email, string MobileNo, string UserLoginId, string RoleName,
    string CompanyName, string BranchName, string DepartmentName, bool IsActive, bool IsApproved, DateTime? DateOfBirth, DateTime? ExpiryDate,
    int? CompanyId, int? BranchId, int? DepartmentId, string PermissionCsv, string Password);
public sealed record UserAvailabilityDto(string UserLoginId, bool IsAvailable);
public sealed record ActivityLogDto(int LogId, int? UserId, string UserLoginId, string UserName, string FormName, string ActionName,
    string EntityName, int? EntityId, string Description, DateTime CreatedOn);
public sealed record CompanyDto(int CompanyId, string CompanyName, string Address, string Status);
public sealed record BranchDto(int BranchId, int CompanyId, string CompanyName, string BranchName, string Address, string Status);
public sealed record DepartmentDto(int DepartmentId, int CompanyId, string CompanyName, int? BranchId, string BranchName, string DepartmentName, string Status);
public sealed record VehicleDto(int VehicleId, string VehicleNo, string VehicleType, string FuelType, string Status, int? CreatedByUserId, string AssignedUserNames);
public sealed record DriverDto(int DriverId, string DriverName, string MobileNo, string LicenseNo, string AccountName, string AccountNo,
    string BankName, string BankBranch, string IfscCode, string IdProofImageBase64, string LicenseImageBase64, string Status);
public sealed record MappingDto(int MappingId, int VehicleId, string VehicleNo, int DriverId, string DriverName, string MobileNo,
    string RouteName, DateTime AssignedOn, string Status);
public sealed record AssignmentDto(int AssignmentId, int UserId, string FullName, string UserLoginId, int VehicleId, string VehicleNo,
    bool IsActive, DateTime AssignedOn);
public sealed record RegisterSettingsDto(int StartHour, int EndHour);
public sealed record LogDto(int LogId, DateTime LogDate, DateTime RegisterStart, DateTime RegisterEnd, int VehicleId, string VehicleNo,
    int DriverId, string DriverName, string MobileNo, int? EnteredByUserId, string EnteredByUserName, decimal StartKm, decimal EndKm,
    decimal TotalKm, string RouteName, string Remarks);
public sealed record TripDto(int TripId, string BiltyNo, int VehicleId, string VehicleNo, string TransporterName, int DriverId,
    string DriverName, string StartLocation, string EndLocation, DateTime StartDateTime, DateTime? EndDateTime, string Status,
    decimal TotalDieselQty, decimal TotalDieselAmount, decimal TotalExpenses, decimal StartOdometer, decimal CurrentOdometer,
    decimal TotalKmRunning, string LastRemark, int? CreatedByUserId, string CreatedByUserName);
public sealed record TripLogDto(int LogId, int TripId, string ActionType, DateTime EntryDateTime, decimal DieselQty, decimal DieselAmount,
    decimal Expenses, decimal OdometerReading, string CurrentLocation, string Remark, string UserName, bool IsDeleted);
public sealed record TripFuelReportDto(DateTime EntryDate, string VehicleNo, string BiltyNo, string TransporterName,
    decimal TotalQty, decimal TotalFuelAmount, decimal TotalExpenses);
public sealed record DashboardSummaryDto(int TotalVehicles, int TotalDrivers, int TotalTrips, int OpenTrips, int ClosedTrips);
public sealed record CallDriverResponse(string CallUri);
