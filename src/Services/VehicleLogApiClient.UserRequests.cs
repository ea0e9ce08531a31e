/*
 * Declares private records holding the fields for user approval, access update, password change
 * and activity log requests, plus a record of dashboard totals that copies its five counts into a
 * DashboardSummary.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    private sealed record UserApprovalRequest(
        DateTime? ExpiryDate,
        string RoleName,
        int? CompanyId,
        int? BranchId,
        int? DepartmentId,
        string PermissionCsv);

    /// <summary>
    /// Unlike the approval record, this one also carries nullable approved and active flags, and
    /// lists ExpiryDate after the permissions.
    /// </summary>
    private sealed record UserAccessUpdateRequest(
        string RoleName,
        int? CompanyId,
        int? BranchId,
        int? DepartmentId,
        string PermissionCsv,
        DateTime? ExpiryDate,
        bool? IsApproved,
        bool? IsActive);

    private sealed record ChangePasswordRequest(int UserId, string OldPassword, string NewPassword);

    private sealed record UserActivityLogRequest(
        int? UserId,
        string UserLoginId,
        string UserName,
        string FormName,
        string ActionName,
        string EntityName,
        int? EntityId,
        string Description);

    private sealed record DashboardSummaryDto(
        int TotalVehicles,
        int TotalDrivers,
        int TotalTrips,
        int OpenTrips,
        int ClosedTrips)
    {
        /// <summary>
        /// Copies each count as is, with no checks, so totals where OpenTrips plus ClosedTrips
        /// differs from TotalTrips (for example 3, 4, 10) pass through unchanged.
        /// </summary>
        public DashboardSummary ToDashboardSummary()
        {
            return new DashboardSummary
            {
                TotalVehicles = TotalVehicles,
                TotalDrivers = TotalDrivers,
                TotalTrips = TotalTrips,
                OpenTrips = OpenTrips,
                ClosedTrips = ClosedTrips
            };
        }
    }
}
