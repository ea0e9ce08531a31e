/*
 * Wraps the remote HTTP API for vehicle logs, trips, trip log entries, reports and register
 * settings behind one shared HttpClient. Refresh methods fetch lists and hand them to
 * AppData.Replace, while Get methods return lists and leave AppData alone. Each trip change posts
 * a request, passes the response through EnsureSuccessAsync, which throws
 * InvalidOperationException with a readable message, and then re-fetches trip logs and trips so
 * AppData matches the server. Queries for users without admin access carry their own userId. Edit
 * and delete calls try a POST route first and fall back to PUT or DELETE on a 404 or 405.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    /// <summary>
    /// Built once when the type is initialized, so every caller shares this instance, its
    /// HttpClient and the AppData collections it writes to.
    /// </summary>
    public static VehicleLogApiClient Shared { get; } = new();

    /// <summary>
    /// Example: vehicleId 5 for a non-admin signed-in user 7 gives
    /// "/api/logs?vehicleId=5&amp;userId=7", while an admin gets "/api/logs?vehicleId=5". A null
    /// body becomes an empty list, so AppData.Logs is replaced with nothing rather than kept.
    /// </summary>
    public async Task RefreshLogsAsync(int? vehicleId = null)
    {
        var query = vehicleId is null ? "/api/logs" : $"/api/logs?vehicleId={vehicleId}";
        if (AppSession.CurrentUser is not null && !AppSession.IsAdmin)
        {
            query += query.Contains('?') ? $"&userId={AppSession.CurrentUser.UserId}" : $"?userId={AppSession.CurrentUser.UserId}";
        }
        var logs = await _httpClient.GetFromJsonAsync<List<LogDto>>(query) ?? [];
        AppData.Replace(AppData.Logs, logs.Select(log => log.ToLog()));
    }

    /// <summary>
    /// The km fields go through ParseDecimal, so text that does not parse is sent as 0 instead of
    /// failing here. The saved entry comes back mapped from the response, and AppData.Logs is not
    /// refreshed.
    /// </summary>
    public async Task<VehicleLogEntry> SaveLogAsync(
        Vehicle vehicle,
        Driver driver,
        DateTime logDate,
        string startKm,
        string endKm,
        string route,
        string remarks)
    {
        var request = new LogRequest(
            vehicle.VehicleId,
            driver.DriverId,
            AppSession.CurrentUser?.UserId,
            logDate,
            ParseDecimal(startKm),
            ParseDecimal(endKm),
            route,
            remarks);

        var response = await _httpClient.PostAsJsonAsync("/api/logs", request);
        await EnsureSuccessAsync(response);

        var savedLog = await response.Content.ReadFromJsonAsync<LogDto>();
        return savedLog!.ToLog();
    }

    /// <summary>
    /// Builds the same query as RefreshLogsAsync, with the same userId rule for non-admins, but
    /// returns the mapped rows to the caller instead of storing them.
    /// </summary>
    public async Task<IReadOnlyList<VehicleLogEntry>> GetVehicleWiseReportAsync(int? vehicleId)
    {
        var query = vehicleId is null ? "/api/reports/vehicle-wise-log" : $"/api/reports/vehicle-wise-log?vehicleId={vehicleId}";
        if (AppSession.CurrentUser is not null && !AppSession.IsAdmin)
        {
            query += query.Contains('?') ? $"&userId={AppSession.CurrentUser.UserId}" : $"?userId={AppSession.CurrentUser.UserId}";
        }
        var logs = await _httpClient.GetFromJsonAsync<List<LogDto>>(query) ?? [];
        return logs.Select(log => log.ToLog()).ToList();
    }

    /// <summary>
    /// Any non-success status returns null instead of throwing, unlike the EnsureSuccessAsync path.
    /// Null also comes back when the body has no CallUri.
    /// </summary>
    public async Task<string?> GetCallUriAsync(int driverId)
    {
        var response = await _httpClient.PostAsync($"/api/drivers/{driverId}/call", content: null);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<CallDriverResponse>();
        return result?.CallUri;
    }

    /// <summary>
    /// Each filter is optional and added only when set. Blank status or "All" means no status
    /// filter, dates keep only the yyyy-MM-dd part, and text filters are trimmed and URL-escaped,
    /// so "In Transit" becomes "status=In%20Transit".
    /// </summary>
    public async Task RefreshTripsAsync(string? status = null, DateTime? fromDate = null, DateTime? toDate = null, Vehicle? vehicle = null, string? transporter = null, string? biltyNo = null, AppUser? user = null)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(status) && status != "All")
        {
            query.Add($"status={Uri.EscapeDataString(status)}");
        }

        if (fromDate is not null)
        {
            query.Add($"fromDate={fromDate:yyyy-MM-dd}");
        }

        if (toDate is not null)
        {
            query.Add($"toDate={toDate:yyyy-MM-dd}");
        }

        if (vehicle is not null)
        {
            query.Add($"vehicleId={vehicle.VehicleId}");
        }

        if (!string.IsNullOrWhiteSpace(transporter))
        {
            query.Add($"transporter={Uri.EscapeDataString(transporter.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(biltyNo))
        {
            query.Add($"biltyNo={Uri.EscapeDataString(biltyNo.Trim())}");
        }

        // Only operational admins can filter by a chosen user. For anyone else the user argument
        // is ignored.
        if (AppSession.HasOperationalAdminAccess && user is not null)
        {
            query.Add($"userId={user.UserId}");
        }

        // A signed-in user without operational admin access is always limited to their own trips.
        if (AppSession.CurrentUser is not null && !AppSession.HasOperationalAdminAccess)
        {
            query.Add($"userId={AppSession.CurrentUser.UserId}");
        }

        // With no filters the bare path is used, so no trailing "?" is sent.
        var path = query.Count == 0 ? "/api/trips" : $"/api/trips?{string.Join("&", query)}";
        var trips = await _httpClient.GetFromJsonAsync<List<TripDto>>(path) ?? [];
        AppData.Replace(AppData.Trips, trips.Select(trip => trip.ToTrip()));
    }

    /// <summary>
    /// Applies the same filters and userId rules as RefreshTripsAsync. reportView and amountView
    /// are always appended, so the path always has a query, and amountView is also passed to ToRow
    /// to shape each row.
    /// </summary>
    public async Task<IReadOnlyList<TripFuelReportRow>> GetTripFuelExpenseReportAsync(
        string? status,
        DateTime? fromDate,
        DateTime? toDate,
        Vehicle? vehicle,
        string? transporter,
        string? biltyNo,
        AppUser? user,
        string reportView,
        string amountView)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(status) && status != "All")
        {
            query.Add($"status={Uri.EscapeDataString(status)}");
        }

        if (fromDate is not null)
        {
            query.Add($"fromDate={fromDate:yyyy-MM-dd}");
        }

        if (toDate is not null)
        {
            query.Add($"toDate={toDate:yyyy-MM-dd}");
        }

        if (vehicle is not null)
        {
            query.Add($"vehicleId={vehicle.VehicleId}");
        }

        if (!string.IsNullOrWhiteSpace(transporter))
        {
            query.Add($"transporter={Uri.EscapeDataString(transporter.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(biltyNo))
        {
            query.Add($"biltyNo={Uri.EscapeDataString(biltyNo.Trim())}");
        }

        if (AppSession.HasOperationalAdminAccess && user is not null)
        {
            query.Add($"userId={user.UserId}");
        }

        if (AppSession.CurrentUser is not null && !AppSession.HasOperationalAdminAccess)
        {
            query.Add($"userId={AppSession.CurrentUser.UserId}");
        }

        query.Add($"reportView={Uri.EscapeDataString(reportView)}");
        query.Add($"amountView={Uri.EscapeDataString(amountView)}");

        var path = $"/api/reports/trip-fuel-expenses?{string.Join("&", query)}";
        var rows = await _httpClient.GetFromJsonAsync<List<TripFuelReportDto>>(path) ?? [];
        return rows.Select(row => row.ToRow(amountView)).ToList();
    }

    public async Task<IReadOnlyList<TripLog>> GetTripLogsAsync(Trip trip)
    {
        var path = $"/api/trips/{trip.TripId}/logs";
        // Unlike the other queries, the userId is added for any signed-in user, admins included.
        if (AppSession.CurrentUser is not null)
        {
            path += $"?userId={AppSession.CurrentUser.UserId}";
        }

        var logs = await _httpClient.GetFromJsonAsync<List<TripLogDto>>(path) ?? [];
        return logs.Select(log => log.ToTripLog()).ToList();
    }

    /// <summary>
    /// Sets trip.StartDateTime from the earliest log that is not deleted and not a Delete action,
    /// with ties broken by LogId. If no such log exists, StartDateTime keeps its old value.
    /// </summary>
    public async Task RefreshTripLogsAsync(Trip trip)
    {
        var logs = (await GetTripLogsAsync(trip)).ToList();
        var tripStart = logs
            .Where(log => !log.IsDeleted && !log.ActionType.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            .OrderBy(log => log.EntryDateTime)
            .ThenBy(log => log.LogId)
            .FirstOrDefault();
        if (tripStart is not null)
        {
            trip.StartDateTime = tripStart.EntryDateTime;
        }

        // Stored order puts Open first, all other actions next and Close last (see TripLogSort),
        // each group by time and then by LogId.
        AppData.Replace(AppData.TripLogs, logs.OrderBy(TripLogSort).ThenBy(log => log.EntryDateTime).ThenBy(log => log.LogId));
    }

    public async Task<Trip> OpenTripAsync(
        string biltyNo,
        Vehicle vehicle,
        string transporterName,
        Driver driver,
        string dieselQty,
        string dieselAmount,
        string expenses,
        string odometerReading,
        string startLocation,
        string remark)
    {
        // Numeric text fields that do not parse become 0 through ParseDecimal.
        var request = new TripOpenRequest(
            biltyNo,
            vehicle.VehicleId,
            transporterName,
            driver.DriverId,
            AppSession.CurrentUser?.UserId,
            ParseDecimal(dieselQty),
            ParseDecimal(dieselAmount),
            ParseDecimal(expenses),
            ParseDecimal(odometerReading),
            startLocation,
            startLocation,
            remark);

        var response = await _httpClient.PostAsJsonAsync("/api/trips", request);
        await EnsureSuccessAsync(response);

        var trip = await response.Content.ReadFromJsonAsync<TripDto>();
        var result = trip!.ToTrip();
        // The returned trip is the one mapped from the POST response, not an entry from the
        // refreshed AppData.Trips list.
        await RefreshTripsAsync();
        return result;
    }

    public async Task AddTripEntryAsync(
        Trip trip,
        string dieselQty,
        string dieselAmount,
        string expenses,
        string odometerReading,
        string currentLocation,
        string remark)
    {
        var request = BuildTripEntryRequest(
            dieselQty,
            dieselAmount,
            expenses,
            odometerReading,
            currentLocation,
            remark);

        var response = await _httpClient.PostAsJsonAsync($"/api/trips/{trip.TripId}/entries", request);
        // A failure throws here, before any refresh runs. On success the logs are refreshed first,
        // which also updates the passed trip's StartDateTime, and then the trip list.
        await EnsureSuccessAsync(response);
        await RefreshTripLogsAsync(trip);
        await RefreshTripsAsync();
    }

    public async Task EditTripEntryAsync(
        Trip trip,
        TripLog log,
        string dieselQty,
        string dieselAmount,
        string expenses,
        string odometerReading,
        string currentLocation,
        string remark)
    {
        var request = BuildTripEntryRequest(
            dieselQty,
            dieselAmount,
            expenses,
            odometerReading,
            currentLocation,
            remark);

        var response = await _httpClient.PostAsJsonAsync($"/api/trips/{trip.TripId}/entries/{log.LogId}/update", request);
        // A 404 or 405 on the POST route means the server lacks it, so the response is disposed
        // and the REST PUT route is tried with the same body. Any other failure goes straight to
        // EnsureSuccessAsync.
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.PutAsJsonAsync($"/api/trips/{trip.TripId}/entries/{log.LogId}", request);
        }

        await EnsureSuccessAsync(response);
        await RefreshTripLogsAsync(trip);
        await RefreshTripsAsync();
    }

    public async Task DeleteTripEntryAsync(Trip trip, TripLog log, string remark)
    {
        var request = new TripDeleteRequest(AppSession.CurrentUser?.UserId, remark);
        var response = await _httpClient.PostAsJsonAsync($"/api/trips/{trip.TripId}/entries/{log.LogId}/delete", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            var userId = AppSession.CurrentUser?.UserId;
            // The DELETE fallback carries no body, so userId (when signed in) and the escaped
            // remark move into the query string.
            var query = userId is null ? $"remark={Uri.EscapeDataString(remark)}" : $"userId={userId}&remark={Uri.EscapeDataString(remark)}";
            response = await _httpClient.DeleteAsync($"/api/trips/{trip.TripId}/entries/{log.LogId}?{query}");
        }

        await EnsureSuccessAsync(response);
        await RefreshTripLogsAsync(trip);
        await RefreshTripsAsync();
    }

    /// <summary>
    /// No remark is sent, and only the trip list is refreshed afterwards, not the trip logs.
    /// </summary>
    public async Task DeleteTripAsync(Trip trip)
    {
        var request = new TripDeleteRequest(AppSession.CurrentUser?.UserId, null);
        var response = await _httpClient.PostAsJsonAsync($"/api/trips/{trip.TripId}/delete", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            var userId = AppSession.CurrentUser?.UserId;
            response = await _httpClient.DeleteAsync(userId is null ? $"/api/trips/{trip.TripId}" : $"/api/trips/{trip.TripId}?userId={userId}");
        }

        await EnsureSuccessAsync(response);
        await RefreshTripsAsync();
    }

    public async Task CloseTripAsync(Trip trip, string odometerReading, string endLocation, string remark)
    {
        // The close time is the client's local DateTime.Now, taken when the request is built.
        var request = new TripCloseRequest(
            AppSession.CurrentUser?.UserId,
            DateTime.Now,
            ParseDecimal(odometerReading),
            endLocation,
            remark);

        var response = await _httpClient.PostAsJsonAsync($"/api/trips/{trip.TripId}/close", request);
        await EnsureSuccessAsync(response);
        await RefreshTripLogsAsync(trip);
        await RefreshTripsAsync();
    }

    public async Task<RegisterSettingsDto> GetRegisterSettingsAsync()
    {
        // A null body falls back to a locally built default. A non-success status still throws
        // from GetFromJsonAsync.
        return await _httpClient.GetFromJsonAsync<RegisterSettingsDto>("/api/settings/register") ?? new RegisterSettingsDto(9, 9);
    }

    public async Task SaveRegisterSettingsAsync(int startHour)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/settings/register", new RegisterSettingsRequest(startHour));
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// The refreshes run one after another. A failure stops the rest, while the collections already
    /// refreshed keep their new data. The last call loads logs with no vehicle filter.
    /// </summary>
    public async Task RefreshReferenceDataAsync()
    {
        await RefreshUsersAsync();
        await RefreshOrganizationAsync();
        await RefreshVehiclesAsync();
        await RefreshDriversAsync();
        await RefreshUserVehicleAssignmentsAsync();
        await RefreshMappingsAsync();
        await RefreshLogsAsync();
    }

    /// <summary>
    /// On failure the body is read and cleaned before throwing, so callers show the server's text
    /// or a friendlier substitute instead of a bare status.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var message = await response.Content.ReadAsStringAsync();
        message = CleanApiErrorMessage(message, response);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"API request failed: {(int)response.StatusCode}" : message);
    }

    private static bool ShouldRetryStandardRoute(HttpResponseMessage response)
    {
        // These two statuses are the only ones that trigger the fallback to the standard PUT or
        // DELETE route.
        return response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed;
    }

    /// <summary>
    /// Checks run in order: an empty body gives a status-based message, an HTML page gives a
    /// configuration hint, a 500 mentioning FOREIGN KEY gives a history message, and anything else
    /// returns the body as is. Because the HTML check comes first, an HTML page that mentions
    /// FOREIGN KEY gets the HTML message.
    /// </summary>
    private static string CleanApiErrorMessage(string message, HttpResponseMessage response)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                return "API server error while processing this request. Please restart or republish the VehicleLogApi so the latest delete validation is active, then try again.";
            }

            return $"API request failed: {(int)response.StatusCode} {response.ReasonPhrase}";
        }

        if (message.Contains("<html", StringComparison.OrdinalIgnoreCase)
            || message.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            // Only HTML bodies whose text contains "405" get the endpoint hint. Other HTML pages
            // get the generic message with status and reason.
            if (message.Contains("405", StringComparison.OrdinalIgnoreCase))
            {
                return "API rejected this operation with HTTP 405. Please check that the API published on the server supports this save/update/delete endpoint and that the app API URL points to the .NET API, not an IIS static/error page.";
            }

            return $"API server returned an HTML error page: {(int)response.StatusCode} {response.ReasonPhrase}. Please verify the API URL and IIS/API configuration.";
        }

        if (response.StatusCode == HttpStatusCode.InternalServerError
            && message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
        {
            return "Cannot delete this record because trip log or vehicle log history already exists for it.";
        }

        return message;
    }

    /// <summary>
    /// Parses with the current culture, so whether "12,5" or "12.5" is read depends on that
    /// culture. Empty or invalid text, such as "abc", gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value) => decimal.TryParse(value, out var parsed)
        ? parsed
        : 0;

    private static HttpClient CreateHttpClient(string baseUrl)
    {
        // Default client: 120-second timeout with the busy indicator on.
        return CreateHttpClient(baseUrl, TimeSpan.FromSeconds(120), showBusy: true);
    }

    /// <summary>
    /// The showBusy flag goes to BusyHttpMessageHandler, which every request from this client
    /// passes through.
    /// </summary>
    private static HttpClient CreateHttpClient(string baseUrl, TimeSpan timeout, bool showBusy)
    {
        return new HttpClient(new BusyHttpMessageHandler(showBusy))
        {
            BaseAddress = new Uri(NormalizeBaseUrl(baseUrl)),
            Timeout = timeout
        };
    }

    private static string NormalizeBaseUrl(string baseUrl)
    {
        var normalized = string.IsNullOrWhiteSpace(baseUrl)
            ? DefaultBaseUrl
            : baseUrl.Trim();

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = $"http://{normalized}";
        }

        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Shared by add and edit so both send the same body shape, stamped with the current user's id
    /// or null when no one is signed in.
    /// </summary>
    private static TripEntryRequest BuildTripEntryRequest(
        string dieselQty,
        string dieselAmount,
        string expenses,
        string odometerReading,
        string currentLocation,
        string remark)
    {
        return new TripEntryRequest(
            AppSession.CurrentUser?.UserId,
            ParseDecimal(dieselQty),
            ParseDecimal(dieselAmount),
            ParseDecimal(expenses),
            ParseDecimal(odometerReading),
            currentLocation,
            remark);
    }

    /// <summary>
    /// Rank keys compared case-insensitively: Open 0, Close 2, and any other action, Delete
    /// included, 1.
    /// </summary>
    private static int TripLogSort(TripLog log)
    {
        return log.ActionType.Equals("Open", StringComparison.OrdinalIgnoreCase) ? 0
            : log.ActionType.Equals("Close", StringComparison.OrdinalIgnoreCase) ? 2
            : 1;
    }

    private sealed record LoginRequest(string UserLoginId, string Password);

    private sealed record UserRegisterRequest(
        string FullName,
        string MobileNo,
        string UserLoginId,
        string Password,
        DateTime? DateOfBirth);
}
