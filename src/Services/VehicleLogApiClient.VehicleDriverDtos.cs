/*
 * Holds private records that mirror the API's vehicle, user-vehicle assignment and driver
 * payloads, each with a method that builds the app's own model object. Assignment mapping looks up
 * users and vehicles already held in AppData by id, so loading those lists first lets assignments
 * share the same instances. Vehicle numbers are upper-cased whenever a model is built.
 */
namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    private sealed record VehicleDto(
        int VehicleId,
        string VehicleNo,
        string VehicleType,
        string FuelType,
        string Status,
        int? CreatedByUserId,
        string? AssignedUserNames)
    {
        /// <summary>
        /// Invariant upper-casing keeps numbers uniform whatever the device culture, so
        /// "ka01ab1234" becomes "KA01AB1234".
        /// </summary>
        public Vehicle ToVehicle() => new()
        {
            VehicleId = VehicleId,
            Number = VehicleNo.ToUpperInvariant(),
            Type = VehicleType,
            FuelType = FuelType,
            Status = Status,
            CreatedByUserId = CreatedByUserId,
            AssignedUserNames = AssignedUserNames
        };
    }

    private sealed record UserVehicleAssignmentDto(
        int AssignmentId,
        int UserId,
        string? FullName,
        string UserLoginId,
        int VehicleId,
        string VehicleNo,
        bool IsActive,
        DateTime AssignedOn)
    {
        /// <summary>
        /// FirstOrDefault takes the first AppData entry with a matching id. With no match, a stub
        /// is built from this payload: the user gets only id, name and login, and the vehicle only
        /// id and number. Stubs are not added to AppData.
        /// </summary>
        public UserVehicleAssignment ToAssignment() => new()
        {
            AssignmentId = AssignmentId,
            User = AppData.Users.FirstOrDefault(user => user.UserId == UserId)
                ?? new AppUser { UserId = UserId, FullName = FullName, UserLoginId = UserLoginId },
            Vehicle = AppData.Vehicles.FirstOrDefault(vehicle => vehicle.VehicleId == VehicleId)
                ?? new Vehicle { VehicleId = VehicleId, Number = VehicleNo.ToUpperInvariant() },
            IsActive = IsActive,
            AssignedOn = AssignedOn
        };
    }

    private sealed record DriverDto(
        int DriverId,
        string DriverName,
        string MobileNo,
        string LicenseNo,
        string? AccountName,
        string? AccountNo,
        string? BankName,
        string? BankBranch,
        string? IfscCode,
        string? IdProofImageBase64,
        string? LicenseImageBase64,
        string? Status)
    {
        /// <summary>
        /// Fields are copied one to one, and the Base64 image strings are passed through without
        /// being decoded.
        /// </summary>
        public Driver ToDriver() => new()
        {
            DriverId = DriverId,
            Name = DriverName,
            Mobile = MobileNo,
            LicenseNo = LicenseNo,
            AccountName = AccountName,
            AccountNo = AccountNo,
            BankName = BankName,
            BankBranch = BankBranch,
            IfscCode = IfscCode,
            IdProofImageBase64 = IdProofImageBase64,
            LicenseImageBase64 = LicenseImageBase64,
            Status = Status
        };
    }

    private sealed partial record MappingDto(
        int MappingId,
        int VehicleId,
        string VehicleNo,
        int DriverId,
        string DriverName,
        string MobileNo,
        string RouteName,
        DateTime AssignedOn,
        string Status);
}
