using System.Net.Http.Json;
using System.Text.Json;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    private sealed partial record TripDto
    {
        /// <summary>
        /// When the vehicle or driver id is not in AppData, the fallback holds only the id plus the
        /// DTO's number or name, with the vehicle number upper-cased, so other fields stay at their
        /// defaults.
        /// </summary>
        public Trip ToTrip()
        {
            return new Trip
            {
                TripId = TripId,
                BiltyNo = BiltyNo,
                Vehicle = AppData.Vehicles.FirstOrDefault(vehicle => vehicle.VehicleId == VehicleId)
                    ?? new Vehicle { VehicleId = VehicleId, Number = VehicleNo.ToUpperInvariant() },
                TransporterName = TransporterName,
                Driver = AppData.Drivers.FirstOrDefault(driver => driver.DriverId == DriverId)
                    ?? new Driver { DriverId = DriverId, Name = DriverName },
                StartLocation = StartLocation,
                EndLocation = EndLocation,
                StartDateTime = StartDateTime,
                EndDateTime = EndDateTime,
                Status = Status,
                TotalDieselQty = TotalDieselQty,
                TotalDieselAmount = TotalDieselAmount,
                TotalExpenses = TotalExpenses,
                StartOdometer = StartOdometer,
                CurrentOdometer = CurrentOdometer,
                TotalKmRunning = TotalKmRunning,
                LastRemark = LastRemark,
                CreatedByUserId = CreatedByUserId,
                CreatedByUserName = CreatedByUserName
            };
        }
    }

    private sealed record TripLogDto(
        int LogId,
        int TripId,
        string ActionType,
        DateTime EntryDateTime,
        decimal DieselQty,
        decimal DieselAmount,
        decimal Expenses,
        decimal OdometerReading,
        string CurrentLocation,
        string Remark,
        string UserName,
        bool IsDeleted)
    {
        /// <summary>
        /// Copies every field one-to-one, including IsDeleted, so soft-deleted log entries still
        /// reach the caller and filtering is left to it.
        /// </summary>
        public TripLog ToTripLog()
        {
            return new TripLog
            {
                LogId = LogId,
                TripId = TripId,
                ActionType = ActionType,
                EntryDateTime = EntryDateTime,
                DieselQty = DieselQty,
                DieselAmount = DieselAmount,
                Expenses = Expenses,
                OdometerReading = OdometerReading,
                CurrentLocation = CurrentLocation,
                Remark = Remark,
                UserName = UserName,
                IsDeleted = IsDeleted
            };
        }
    }

    private sealed record TripFuelReportDto(
        DateTime EntryDate,
        string VehicleNo,
        string BiltyNo,
        string TransporterName,
        decimal TotalQty,
        decimal TotalFuelAmount,
        decimal TotalExpenses)
    {
        public TripFuelReportRow ToRow(string amountView)
        {
            // Either field with non-whitespace text picks the full row. For example, an empty
            // BiltyNo with TransporterName "X" still gives Full, and only when both are null or
            // whitespace is the vehicle-only row used; amountView passes through unchanged.
            if (!string.IsNullOrWhiteSpace(BiltyNo) || !string.IsNullOrWhiteSpace(TransporterName))
            {
                return TripFuelReportRow.Full(EntryDate, VehicleNo, BiltyNo, TransporterName, TotalQty, TotalFuelAmount, TotalExpenses, amountView);
            }

            return TripFuelReportRow.VehicleOnly(EntryDate, VehicleNo, TotalQty, TotalFuelAmount, TotalExpenses, amountView);
        }
    }

    private sealed class BusyHttpMessageHandler : HttpClientHandler
    {
        private readonly bool _showBusy;

        public BusyHttpMessageHandler(bool showBusy = true)
        {
            _showBusy = showBusy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Computing this once means finally ends busy only if this call began it, even if
            // suppression changes during the await.
            var showBusy = _showBusy && !UiKit.IsBusySuppressed;

            if (showBusy)
            {
                UiKit.BeginBusy();
            }

            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                // The original exception is kept as the inner exception, and its message is added
                // to the text.
                throw new InvalidOperationException("API connection failed. Please check API URL and make sure the API is running. (" + ex.Message + ")", ex);
            }
            catch (TaskCanceledException timeout) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter only matches when the caller's token was not cancelled, so a
                // client-side timeout becomes TimeoutException while genuine caller cancellation
                // propagates unchanged.
                throw new TimeoutException("API request timed out. Please check the API connection and try again.", timeout);
            }
            finally
            {
                if (showBusy)
                {
                    UiKit.EndBusy();
                }
            }
        }
    }
}
