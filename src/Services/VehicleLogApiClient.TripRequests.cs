/*
 * Declares the JSON bodies for opening, extending, closing and deleting trips and for
 * register-hour settings, as records whose JsonPropertyName attributes fix each wire field to a
 * camelCase name whatever the serializer's naming policy.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    /// <summary>
    /// Opening a trip adds bilty, vehicle, transporter, driver and start location to the same fuel,
    /// expense, odometer, current-location and remark fields that a TripEntryRequest carries.
    /// </summary>
    private sealed record TripOpenRequest(
        [property: JsonPropertyName("biltyNo")] string BiltyNo,
        [property: JsonPropertyName("vehicleId")] int VehicleId,
        [property: JsonPropertyName("transporterName")] string TransporterName,
        [property: JsonPropertyName("driverId")] int DriverId,
        [property: JsonPropertyName("userId")] int? UserId,
        [property: JsonPropertyName("dieselQty")] decimal DieselQty,
        [property: JsonPropertyName("dieselAmount")] decimal DieselAmount,
        [property: JsonPropertyName("expenses")] decimal Expenses,
        [property: JsonPropertyName("odometerReading")] decimal OdometerReading,
        [property: JsonPropertyName("currentLocation")] string CurrentLocation,
        [property: JsonPropertyName("startLocation")] string StartLocation,
        [property: JsonPropertyName("remark")] string Remark);

    private sealed record TripEntryRequest(
        [property: JsonPropertyName("userId")] int? UserId,
        [property: JsonPropertyName("dieselQty")] decimal DieselQty,
        [property: JsonPropertyName("dieselAmount")] decimal DieselAmount,
        [property: JsonPropertyName("expenses")] decimal Expenses,
        [property: JsonPropertyName("odometerReading")] decimal OdometerReading,
        [property: JsonPropertyName("currentLocation")] string CurrentLocation,
        [property: JsonPropertyName("remark")] string Remark);

    /// <summary>
    /// Remark is nullable here and in TripDeleteRequest, unlike the open and entry bodies;
    /// System.Text.Json writes EndDateTime in ISO 8601 form.
    /// </summary>
    private sealed record TripCloseRequest(
        [property: JsonPropertyName("userId")] int? UserId,
        [property: JsonPropertyName("endDateTime")] DateTime EndDateTime,
        [property: JsonPropertyName("odometerReading")] decimal OdometerReading,
        [property: JsonPropertyName("endLocation")] string EndLocation,
        [property: JsonPropertyName("remark")] string? Remark);

    private sealed record TripDeleteRequest(
        [property: JsonPropertyName("userId")] int? UserId,
        [property: JsonPropertyName("remark")] string? Remark);

    /// <summary>
    /// Unlike the request records, this one has no JsonPropertyName attributes, so its JSON names
    /// follow whatever serializer options read it.
    /// </summary>
    public sealed record RegisterSettingsDto(int StartHour, int EndHour);

    /// <summary>
    /// Only the start hour is sent; the EndHour of RegisterSettingsDto has no counterpart in this
    /// body.
    /// </summary>
    private sealed record RegisterSettingsRequest(
        [property: JsonPropertyName("startHour")] int StartHour);
}
