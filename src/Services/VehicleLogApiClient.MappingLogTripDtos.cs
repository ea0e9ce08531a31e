/*
 * Turns API response records into the app's model objects: a driver assignment, a vehicle log
 * entry and, declared here, a trip record. Each conversion reuses the Vehicle and Driver already
 * held in AppData when the ids match, and otherwise builds a new one from the names and numbers
 * carried in the record. So when AppData has been loaded decides whether shared instances or
 * detached copies come back.
 */
using System.Linq;
using VEHICLELOGAPP.Models;

namespace VEHICLELOGAPP
{
    public sealed partial class VehicleLogApiClient
    {
        private sealed partial record MappingDto
        {
            /// <summary>
            /// Builds a VehicleDriverMapping; route, assignment date and status are copied over
            /// unchanged.
            /// </summary>
            public VehicleDriverMapping ToMapping()
            {
                var mapping = new VehicleDriverMapping { MappingId = MappingId };
                // The first vehicle in AppData.Vehicles with this id is used; if none matches, a
                // new Vehicle carries the upper-cased VehicleNo, so "mh12ab1234" becomes
                // "MH12AB1234".
                mapping.Vehicle = AppData.Vehicles.FirstOrDefault(vehicle => vehicle.VehicleId == VehicleId)
                    ?? new Vehicle { VehicleId = VehicleId, Number = VehicleNo.ToUpperInvariant() };
                // The driver is resolved the same way, with the name and mobile from the record as
                // the fallback.
                mapping.Driver = AppData.Drivers.FirstOrDefault(driver => driver.DriverId == DriverId)
                    ?? new Driver { DriverId = DriverId, Name = DriverName, Mobile = MobileNo };
                mapping.Route = RouteName;
                mapping.AssignedOn = AssignedOn;
                mapping.Status = Status;
                return mapping;
            }
        }

        private sealed record LogDto(
            int LogId,
            DateTime LogDate,
            DateTime RegisterStart,
            DateTime RegisterEnd,
            int VehicleId,
            string VehicleNo,
            int DriverId,
            string DriverName,
            string MobileNo,
            int? EnteredByUserId,
            string EnteredByUserName,
            decimal StartKm,
            decimal EndKm,
            decimal TotalKm,
            string RouteName,
            string Remarks)
        {
            /// <summary>
            /// Copies the log's dates and entry user directly and resolves vehicle and driver as
            /// ToMapping does.
            /// </summary>
            public VehicleLogEntry ToLog()
            {
                var log = new VehicleLogEntry
                {
                    LogId = LogId,
                    LogDate = LogDate,
                    RegisterStart = RegisterStart,
                    RegisterEnd = RegisterEnd
                };
                log.Vehicle = AppData.Vehicles.FirstOrDefault(vehicle => vehicle.VehicleId == VehicleId)
                    ?? new Vehicle { VehicleId = VehicleId, Number = VehicleNo.ToUpperInvariant() };
                log.Driver = AppData.Drivers.FirstOrDefault(driver => driver.DriverId == DriverId)
                    ?? new Driver { DriverId = DriverId, Name = DriverName, Mobile = MobileNo };
                log.EnteredByUserId = EnteredByUserId;
                log.EnteredByUserName = EnteredByUserName;
                // Kilometre readings become strings with at most two decimals and no trailing
                // zeros: 1520.50 gives "1520.5", 100.00 gives "100" and 12.345 gives "12.35".
                log.StartKm = StartKm.ToString("0.##");
                log.EndKm = EndKm.ToString("0.##");
                log.Route = RouteName;
                log.Remarks = Remarks;
                return log;
            }
        }

        private sealed partial record TripDto(
            int TripId,
            string BiltyNo,
            int VehicleId,
            string VehicleNo,
            string TransporterName,
            int DriverId,
            string DriverName,
            string StartLocation,
            string EndLocation,
            DateTime StartDateTime,
            DateTime? EndDateTime,
            string Status,
            decimal TotalDieselQty,
            decimal TotalDieselAmount,
            decimal TotalExpenses,
            decimal StartOdometer,
            decimal CurrentOdometer,
            decimal TotalKmRunning,
            string LastRemark,
            int? CreatedByUserId,
            string CreatedByUserName);
    }
}
