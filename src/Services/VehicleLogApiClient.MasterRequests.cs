/*
 * Declares private positional records nested in VehicleLogApiClient, so only that class's own
 * partial parts can use them; each constructor parameter becomes an init-only property, and
 * instances compare by value.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    private sealed record DriverRequest(
        string DriverName,
        string MobileNo,
        string LicenseNo,
        string AccountName,
        string AccountNo,
        string BankName,
        string BankBranch,
        string IfscCode,
        string IdProofImageBase64,
        string LicenseImageBase64,
        string Status);
    private sealed record MappingRequest(int VehicleId, int DriverId, string RouteName, DateTime AssignedOn,
        string Status);
    private sealed record MappingStatusRequest(string Status);
    /// <summary>
    /// EnteredByUserId is the only nullable field here, so a log can be built without a user id;
    /// kilometre readings use decimal.
    /// </summary>
    private sealed record LogRequest(int VehicleId, int DriverId, int? EnteredByUserId, DateTime LogDate, decimal StartKm,
        decimal EndKm, string RouteName, string Remarks);
    private sealed record UserVehicleAssignmentRequest(int UserId, int VehicleId, bool IsActive);
    private sealed record CallDriverResponse(string CallUri);
}
