/*
 * Data classes for vehicles, drivers, trips and their log entries, daily vehicle logs, driver and
 * user assignments, user activity records and dashboard counts. Related records are held as
 * nullable object references, as a Trip holds its Vehicle and Driver, while a TripLog points to
 * its trip only by TripId. The classes do no validation, and their string properties start empty
 * rather than null. Several expose a read-only Summary that formats key fields into one display
 * line, and some turn status text into a flag by a case-insensitive comparison.
 */
namespace VEHICLELOGAPP.Models;

public sealed class Vehicle
{
    public int VehicleId { get; set; }
    public string Number { get; set; } = "";
    public string Type { get; set; } = "";
    public string FuelType { get; set; } = "";
    public string Status { get; set; } = "";
    public int? CreatedByUserId { get; set; }
    public string? AssignedUserNames { get; set; }
    public string? DriverName { get; set; }
    /// <summary>
    /// True for "ACTIVE" in any letter case, such as "Active"; any other status, including the
    /// empty default, reads as inactive.
    /// </summary>
    public bool IsActive => Status.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase);
}

public sealed class Driver
{
    public int DriverId { get; set; }
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string LicenseNo { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string AccountNo { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BankBranch { get; set; } = "";
    public string IfscCode { get; set; } = "";
    public string IdProofImageBase64 { get; set; } = "";
    public string LicenseImageBase64 { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// TotalKmRunning is a stored value alongside StartOdometer and CurrentOdometer; nothing here
/// computes it from them.
/// </summary>
public sealed class Trip
{
    public int TripId { get; set; }
    public string BiltyNo { get; set; } = "";
    public Vehicle? Vehicle { get; set; }
    public string TransporterName { get; set; } = "";
    public Driver? Driver { get; set; }
    public string StartLocation { get; set; } = "";
    public string EndLocation { get; set; } = "";
    public DateTime StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    public string Status { get; set; } = "";
    public decimal TotalDieselQty { get; set; }
    public decimal TotalDieselAmount { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal StartOdometer { get; set; }
    public decimal CurrentOdometer { get; set; }
    public decimal TotalKmRunning { get; set; }
    public string LastRemark { get; set; } = "";
    public int? CreatedByUserId { get; set; }
    public string CreatedByUserName { get; set; } = "";
    /// <summary>
    /// A null Vehicle leaves an empty segment between the bars; the start time uses the current
    /// culture's short month name and a 12-hour clock with AM/PM.
    /// </summary>
    public string Summary => $"{BiltyNo} | {Vehicle?.Number} | {TransporterName} | {Status} | {StartDateTime:dd-MMM-yyyy hh:mm tt}";
}

public sealed class TripLog
{
    public int LogId { get; set; }
    public int TripId { get; set; }
    public string ActionType { get; set; } = "";
    public DateTime EntryDateTime { get; set; }
    public decimal DieselQty { get; set; }
    public decimal DieselAmount { get; set; }
    public decimal Expenses { get; set; }
    public decimal OdometerReading { get; set; }
    public string CurrentLocation { get; set; } = "";
    public string Remark { get; set; } = "";
    public string UserName { get; set; } = "";
    public bool IsDeleted { get; set; }
    /// <summary>
    /// n2 gives group separators and two decimals and n0 rounds to a whole number, so under an
    /// English culture a DieselQty of 1234.5 shows as 1,234.50.
    /// </summary>
    public string Summary => $"{EntryDateTime:dd-MMM-yyyy hh:mm tt} | {ActionType} | Diesel {DieselQty:n2} / {DieselAmount:n2} | Expense {Expenses:n2} | Odometer {OdometerReading:n0}";
}

public sealed class VehicleLogEntry
{
    public int LogId { get; set; }
    public DateTime LogDate { get; set; }
    public DateTime RegisterStart { get; set; }
    public DateTime RegisterEnd { get; set; }
    public Vehicle? Vehicle { get; set; }
    public Driver? Driver { get; set; }
    public int? EnteredByUserId { get; set; }
    public string EnteredByUserName { get; set; } = "";
    /// <summary>
    /// The kilometre readings are text, unlike Trip's decimal odometer values, so Summary prints
    /// them exactly as stored.
    /// </summary>
    public string StartKm { get; set; } = "";
    public string EndKm { get; set; } = "";
    public string Route { get; set; } = "";
    public string Remarks { get; set; } = "";
    /// <summary>
    /// Gives empty text, never null, when no Driver is attached.
    /// </summary>
    public string DriverMobile => Driver?.Mobile ?? "";
    public string Summary => $"{LogDate:dd-MMM-yyyy} | {Vehicle?.Number} | {Driver?.Name} | KM {StartKm} - {EndKm}";
}

public sealed class VehicleDriverMapping
{
    public int MappingId { get; set; }
    public Vehicle? Vehicle { get; set; }
    public Driver? Driver { get; set; }
    public string Route { get; set; } = "";
    public DateTime AssignedOn { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Compares case-insensitively, so a status of "ACTIVE" counts here just as it does for
    /// Vehicle.IsActive.
    /// </summary>
    public bool IsActive => Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With no Driver both the name and the mobile become empty, leaving a bare "()" in the line.
    /// </summary>
    public string Summary => $"{Vehicle?.Number} - {Driver?.Name} ({Driver?.Mobile}) | Route: {Route}";
}

public sealed class UserVehicleAssignment
{
    public int AssignmentId { get; set; }
    public AppUser? User { get; set; }
    public Vehicle? Vehicle { get; set; }
    /// <summary>
    /// A stored flag, not derived from a status string as the other IsActive properties are.
    /// </summary>
    public bool IsActive { get; set; }
    public DateTime AssignedOn { get; set; }
    public string Summary => $"{Vehicle?.Number} | {User?.UserLoginId} - {User?.FullName}";
}

public sealed class UserActivityLog
{
    public int LogId { get; set; }
    public int? UserId { get; set; }
    public string UserLoginId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string FormName { get; set; } = "";
    public string ActionName { get; set; } = "";
    public string EntityName { get; set; } = "";
    public int? EntityId { get; set; }
    public string Description { get; set; } = "";
    public DateTime CreatedOn { get; set; }
    public string Summary => $"{CreatedOn:dd-MMM-yyyy hh:mm tt} | {UserLoginId} | {FormName} | {ActionName}";
}

/// <summary>
/// Independent settable counts; none is computed from the others here.
/// </summary>
public sealed class DashboardSummary
{
    public int TotalVehicles { get; set; }
    public int TotalDrivers { get; set; }
    public int TotalTrips { get; set; }
    public int OpenTrips { get; set; }
    public int ClosedTrips { get; set; }
}
