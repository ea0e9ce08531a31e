/*
 * Private record types nested in VehicleLogApiClient: UserActivityLogDto holds one activity-log
 * entry and converts it field by field into the app's UserActivityLog, while the smaller records
 * pair a login ID with an availability flag or group the fields of a company, branch, department
 * or vehicle.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    private sealed record UserActivityLogDto(
        int LogId,
        int? UserId,
        string UserLoginId,
        string UserName,
        string FormName,
        string ActionName,
        string EntityName,
        int? EntityId,
        string Description,
        DateTime CreatedOn)
    {
        /// <summary>
        /// Copies every one of the ten fields unchanged, nulls included; no value is checked,
        /// trimmed or defaulted.
        /// </summary>
        public UserActivityLog ToUserActivityLog() => new()
        {
            LogId = LogId,
            UserId = UserId,
            UserLoginId = UserLoginId,
            UserName = UserName,
            FormName = FormName,
            ActionName = ActionName,
            EntityName = EntityName,
            EntityId = EntityId,
            Description = Description,
            CreatedOn = CreatedOn
        };
    }

    private sealed record UserAvailabilityDto(string UserLoginId, bool IsAvailable);
    private sealed record CompanyRequest(string CompanyName, string? Address, string Status);
    private sealed record BranchRequest(int CompanyId, string BranchName, string? Address, string Status);
    private sealed record DepartmentRequest(int CompanyId, int? BranchId, string DepartmentName, string Status);
    private sealed record VehicleRequest(string VehicleNo, string? VehicleType, string? FuelType, string Status, int? CreatedByUserId);
}
