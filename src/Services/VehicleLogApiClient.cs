/*
 * Wraps the vehicle log backend's HTTP API. It covers sign-in, registration, user access,
 * organization, vehicles, drivers, user-vehicle assignments, driver mappings and activity logs,
 * and loads fetched lists into AppData collections through AppData.Replace. Every request goes
 * through one shared HttpClient field whose base address comes from a saved preference and is
 * swapped by SetBaseUrl. Most write calls pass the response to EnsureSuccessAsync before reading
 * its body. Updates and deletes first POST to an ".../update" or ".../delete" route and resend to
 * the standard PUT or DELETE route when ShouldRetryStandardRoute asks for it. Several saves and
 * deletes then reload the lists they affect.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VEHICLELOGAPP;

public sealed partial class VehicleLogApiClient
{
    /// <summary>
    /// Key shared by GetSavedBaseUrl and SetBaseUrl, so the URL saved by SetBaseUrl is the one the
    /// next constructed client starts from.
    /// </summary>
    private const string ApiBaseUrlPreferenceKey = "VehicleLogApiBaseUrl";
    /// <summary>
    /// Not readonly because SetBaseUrl replaces it. Request methods read the field when they run,
    /// so calls made after a swap use the new address.
    /// </summary>
    private HttpClient _httpClient;

    /// <summary>
    /// Builds the client from the saved preference, which falls back to DefaultBaseUrl when nothing
    /// has been saved yet.
    /// </summary>
    private VehicleLogApiClient()
    {
        _httpClient = CreateHttpClient(GetSavedBaseUrl());
    }

    public static string DefaultBaseUrl =>
        DeviceInfo.Platform == DevicePlatform.Android
            ? "http://10.0.2.2:5015"
            : "http://localhost:5015";

    public string BaseUrl => _httpClient.BaseAddress?.ToString().TrimEnd('/') ?? DefaultBaseUrl;

    /// <summary>
    /// Preferences.Default.Get returns the supplied default when the key has never been set.
    /// </summary>
    public static string GetSavedBaseUrl() =>
        Preferences.Default.Get(ApiBaseUrlPreferenceKey, DefaultBaseUrl);

    public void SetBaseUrl(string baseUrl)
    {
        // The normalized value is both stored and used for the new client, so the saved preference
        // and the live client match.
        var normalized = NormalizeBaseUrl(baseUrl);
        Preferences.Default.Set(ApiBaseUrlPreferenceKey, normalized);

        // The replacement client is assigned before the old one is disposed, so the field is not
        // left pointing at a disposed instance.
        var oldClient = _httpClient;
        _httpClient = CreateHttpClient(normalized);
        oldClient.Dispose();
    }

    /// <summary>
    /// Uses a throwaway client with a 25-second timeout and showBusy false, leaving the saved URL
    /// and the live client untouched. This lets a URL be checked before SetBaseUrl commits it.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string baseUrl)
    {
        try
        {
            using var client = CreateHttpClient(NormalizeBaseUrl(baseUrl), TimeSpan.FromSeconds(25), showBusy: false);
            // A GET to the root path. Any 2xx status counts as reachable; any other status returns
            // false.
            using var response = await client.GetAsync("/");
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the other write calls, a non-success status returns null instead of going through
    /// EnsureSuccessAsync, so callers can treat a rejected login as a null user. An empty body also
    /// yields null.
    /// </summary>
    public async Task<AppUser?> LoginAsync(string userLoginId, string password, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/auth/login", new LoginRequest(
            userLoginId,
            password), cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var user = await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken);
        return user?.ToAppUser();
    }

    /// <summary>
    /// Stamps the request with the session user's id, login id and name. When no one is signed in,
    /// all three are null, so actions before login can still be logged.
    /// </summary>
    public async Task LogActivityAsync(
        string formName,
        string actionName,
        string? entityName = null,
        int? entityId = null,
        string? description = null)
    {
        var currentUser = AppSession.CurrentUser;
        var request = new UserActivityLogRequest(
            currentUser?.UserId,
            currentUser?.UserLoginId,
            currentUser?.FullName,
            formName,
            actionName,
            entityName,
            entityId,
            description);

        // Every exception from sending or checking the request is swallowed, so a failed log never
        // surfaces to the caller.
        try
        {
            await EnsureSuccessAsync(await _httpClient.PostAsJsonAsync("/api/user-activity-logs", request));
        }
        catch
        {
            // Logging must never block the main user action.
        }
    }

    /// <summary>
    /// Each supplied filter becomes one query parameter, and an empty filter set requests the
    /// unfiltered list.
    /// </summary>
    public async Task RefreshUserActivityLogsAsync(DateTime? fromDate = null, DateTime? toDate = null, AppUser? user = null, string? formName = null)
    {
        var filters = new List<string>();
        if (fromDate.HasValue)
        {
            // The yyyy-MM-dd format drops the time part, so only the calendar day is sent.
            filters.Add($"fromDate={fromDate:yyyy-MM-dd}");
        }

        if (toDate.HasValue)
        {
            filters.Add($"toDate={toDate:yyyy-MM-dd}");
        }

        if (user is not null)
        {
            filters.Add($"userId={user.UserId}");
        }

        // A form name of "All", in any casing, is treated as no form filter, as is a blank name.
        if (!string.IsNullOrWhiteSpace(formName) && !formName.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            // Escaped so spaces and ampersands survive; for example "Trip Log" is sent as
            // "formName=Trip%20Log".
            filters.Add($"formName={Uri.EscapeDataString(formName)}");
        }

        // For example, with only userId 4 set, the path becomes
        // "/api/user-activity-logs?userId=4". With no filters, no "?" is appended.
        var path = "/api/user-activity-logs" + (filters.Count == 0 ? "" : "?" + string.Join("&", filters));
        // A null body becomes an empty list, so the stored logs are cleared rather than kept.
        var activityLogs = await _httpClient.GetFromJsonAsync<List<UserActivityLogDto>>(path) ?? [];

        AppData.Replace(AppData.UserActivityLogs, activityLogs.Select(log => log.ToUserActivityLog()));
    }

    public async Task<DashboardSummary> GetDashboardSummaryAsync()
    {
        var currentUser = AppSession.CurrentUser;
        // A signed-in user without operational admin access gets only their own summary. Admins,
        // and calls made with no session user, request the unfiltered summary.
        var path = currentUser is not null && !AppSession.HasOperationalAdminAccess
            ? $"/api/dashboard/summary?userId={currentUser.UserId}" 
            : "/api/dashboard/summary";
        var dashboard = await _httpClient.GetFromJsonAsync<DashboardSummaryDto>(path);
        // A null body yields a default DashboardSummary rather than null.
        return dashboard?.ToDashboardSummary() ?? new DashboardSummary();
    }



    public async Task<AppUser> RegisterUserAsync(
        string fullName,
        string mobileNo,
        string userLoginId,
        string password,
        DateTime? dateOfBirth)
    {
        var request = new UserRegisterRequest(fullName, mobileNo, userLoginId, password, dateOfBirth);
        // The body is read only after EnsureSuccessAsync, and the null-forgiving operator assumes
        // the server returns the created user.
        var response = await _httpClient.PostAsJsonAsync("/api/auth/register", request);
        await EnsureSuccessAsync(response);

        var user = await response.Content.ReadFromJsonAsync<UserDto>();
        return user!.ToAppUser();
    }

    public async Task<bool> IsUserLoginIdAvailableAsync(string userLoginId)
    {
        // A blank id returns false without a request.
        if (string.IsNullOrWhiteSpace(userLoginId))
        {
            return false;
        }

        // The id is trimmed and escaped before being placed in the path segment.
        var availability = await _httpClient.GetFromJsonAsync<UserAvailabilityDto>(
            $"/api/users/check/{Uri.EscapeDataString(userLoginId.Trim())}");

        // A missing body counts as unavailable.
        return availability?.IsAvailable ?? false;
    }

    public async Task ApproveUserAsync(int userId, DateTime? expiryDate)
    {
        // This short overload approves with the "Operator" role, no company, branch or department,
        // and an empty permission string.
        var response = await _httpClient.PostAsJsonAsync($"/api/users/{userId}/approve", new UserApprovalRequest(expiryDate, "Operator", null, null, null, ""));
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// The optional organization objects are sent as their ids, or as null when not given.
    /// </summary>
    public async Task ApproveUserAsync(
        int userId,
        DateTime? expiryDate,
        string roleName,
        Company? company,
        Branch? branch,
        Department? department,
        string permissionCsv)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"/api/users/{userId}/approve",
            new UserApprovalRequest(
                expiryDate,
                roleName,
                company?.CompanyId,
                branch?.BranchId,
                department?.DepartmentId,
                permissionCsv));
        await EnsureSuccessAsync(response);
    }

    public async Task UpdateUserAccessAsync(
        int userId,
        DateTime? expiryDate,
        string roleName,
        Company? company,
        Branch? branch,
        Department? department,
        string permissionCsv,
        bool isApproved,
        bool isActive)
    {
        var request = new UserAccessUpdateRequest(
            roleName,
            company?.CompanyId,
            branch?.BranchId,
            department?.DepartmentId,
            permissionCsv,
            expiryDate,
            isApproved,
            isActive);

        // The custom POST route is tried first. If ShouldRetryStandardRoute reports true, the
        // first response is disposed and the same request object is sent with PUT to the standard
        // access route.
        var response = await _httpClient.PostAsJsonAsync($"/api/users/{userId}/access/update", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.PutAsJsonAsync($"/api/users/{userId}/access", request);
        }

        await EnsureSuccessAsync(response);
    }

    public async Task DisapproveUserAsync(int userId)
    {
        // Sent with no body and has no fallback route, unlike delete and access update.
        var response = await _httpClient.PostAsync($"/api/users/{userId}/disapprove", null);
        await EnsureSuccessAsync(response);
    }

    public async Task DeleteUserAsync(int userId)
    {
        // The POST delete route is tried first, with a fallback to HTTP DELETE on the user
        // resource.
        var response = await _httpClient.PostAsync($"/api/users/{userId}/delete", null);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.DeleteAsync($"/api/users/{userId}");
        }

        await EnsureSuccessAsync(response);
    }

    public async Task RefreshUsersAsync()
    {
        // Uses the requestUserId parameter for any signed-in user, regardless of admin access;
        // only calls without a session user omit it.
        var path = AppSession.CurrentUser is null
            ? "/api/users"
            : $"/api/users?requestUserId={AppSession.CurrentUser.UserId}";
        var users = await _httpClient.GetFromJsonAsync<List<UserDto>>(path) ?? [];
        AppData.Replace(AppData.Users, users.Select(user => user.ToAppUser()));
    }



    public async Task ChangePasswordAsync(int userId, string oldPassword, string newPassword)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/users/change-password", new ChangePasswordRequest(
            userId,
            oldPassword,
            newPassword));

        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// The three lists are fetched one after another. AppData is replaced only after all three
    /// succeed, so a failure in any request leaves all three stored lists unchanged.
    /// </summary>
    public async Task RefreshOrganizationAsync()
    {
        var companies = await _httpClient.GetFromJsonAsync<List<CompanyDto>>("/api/companies") ?? [];
        var branches = await _httpClient.GetFromJsonAsync<List<BranchDto>>("/api/branches") ?? [];
        var departments = await _httpClient.GetFromJsonAsync<List<DepartmentDto>>("/api/departments") ?? [];

        AppData.Replace(AppData.Companies, companies.Select(company => company.ToCompany()));
        AppData.Replace(AppData.Branches, branches.Select(branch => branch.ToBranch()));
        AppData.Replace(AppData.Departments, departments.Select(department => department.ToDepartment()));
    }

    /// <summary>
    /// Returns the created company from the response but does not reload AppData.Companies.
    /// </summary>
    public async Task<Company> SaveCompanyAsync(string companyName, string address, string status)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/companies", new CompanyRequest(
            companyName,
            address,
            status));

        await EnsureSuccessAsync(response);
        var company = await response.Content.ReadFromJsonAsync<CompanyDto>();
        return company!.ToCompany();
    }

    public async Task<Branch> SaveBranchAsync(Company company, string branchName, string address, string status)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/branches", new BranchRequest(
            company.CompanyId,
            branchName,
            address,
            status));

        await EnsureSuccessAsync(response);
        var branch = await response.Content.ReadFromJsonAsync<BranchDto>();
        return branch!.ToBranch();
    }

    /// <summary>
    /// A department must belong to a company, and the branch id is null when no branch is given.
    /// </summary>
    public async Task<Department> SaveDepartmentAsync(Company company, Branch? branch, string departmentName, string status)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/departments", new DepartmentRequest(
            company.CompanyId,
            branch?.BranchId,
            departmentName,
            status));

        await EnsureSuccessAsync(response);
        var department = await response.Content.ReadFromJsonAsync<DepartmentDto>();
        return department!.ToDepartment();
    }

    public async Task RefreshVehiclesAsync()
    {
        // Uses the same scoping rule as the dashboard: non-admin signed-in users get only their
        // vehicles.
        var path = AppSession.CurrentUser is not null && !AppSession.HasOperationalAdminAccess
            ? $"/api/vehicles?userId={AppSession.CurrentUser.UserId}" 
            : "/api/vehicles";
        var vehicles = await _httpClient.GetFromJsonAsync<List<VehicleDto>>(path) ?? [];

        AppData.Replace(AppData.Vehicles, vehicles.Select(vehicle => vehicle.ToVehicle()));
    }

    public async Task<Vehicle> SaveVehicleAsync(string number, string type, string fuelType, string status)
    {
        // The current user's id is attached only for signed-in users without operational admin
        // access; otherwise null is sent.
        var response = await _httpClient.PostAsJsonAsync("/api/vehicles", new VehicleRequest(
            number,
            type,
            fuelType,
            status,
            AppSession.CurrentUser is not null && !AppSession.HasOperationalAdminAccess ? AppSession.CurrentUser.UserId : null));

        await EnsureSuccessAsync(response);
        var vehicle = await response.Content.ReadFromJsonAsync<VehicleDto>();
        return vehicle!.ToVehicle();
    }

    public async Task<Vehicle> UpdateVehicleAsync(int vehicleId, string number, string type, string fuelType, string status)
    {
        // Updates always send null for the user id field.
        var request = new VehicleRequest(number, type, fuelType, status, null);

        // POST to the update route first, falling back to PUT on the vehicle resource.
        var response = await _httpClient.PostAsJsonAsync($"/api/vehicles/{vehicleId}/update", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.PutAsJsonAsync($"/api/vehicles/{vehicleId}", request);
        }

        await EnsureSuccessAsync(response);
        var vehicle = await response.Content.ReadFromJsonAsync<VehicleDto>();
        return vehicle!.ToVehicle();
    }

    /// <summary>
    /// A null existing vehicle selects create; otherwise the existing VehicleId is updated. The
    /// vehicle list is then reloaded, and the saved vehicle returned is the one parsed from the
    /// response.
    /// </summary>
    public async Task<Vehicle> SaveVehicleAsync(Vehicle? existing, string number, string type, string fuelType, string status, string? driverName)
    {
        var vehicle = existing is null
            ? await SaveVehicleAsync(number, type, fuelType, status)
            : await UpdateVehicleAsync(existing.VehicleId, number, type, fuelType, status);
        await RefreshVehiclesAsync();
        return vehicle;
    }

    public async Task DeleteVehicleAsync(Vehicle vehicle)
    {
        // After the delete succeeds, vehicles are reloaded before mappings because
        // RefreshMappingsAsync filters by the ids in AppData.Vehicles.
        var response = await _httpClient.PostAsync($"/api/vehicles/{vehicle.VehicleId}/delete", null);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.DeleteAsync($"/api/vehicles/{vehicle.VehicleId}");
        }

        await EnsureSuccessAsync(response);
        await RefreshVehiclesAsync();
        await RefreshUserVehicleAssignmentsAsync();
        await RefreshMappingsAsync();
    }

    public async Task RefreshUserVehicleAssignmentsAsync()
    {
        var path = AppSession.CurrentUser is not null && !AppSession.HasOperationalAdminAccess
            ? $"/api/user-vehicle-assignments?userId={AppSession.CurrentUser.UserId}"
            : "/api/user-vehicle-assignments";
        var assignments = await _httpClient.GetFromJsonAsync<List<UserVehicleAssignmentDto>>(path) ?? [];

        AppData.Replace(AppData.UserVehicleAssignments, assignments.Select(assignment => assignment.ToAssignment()));
    }

    /// <summary>
    /// Parses the returned assignment before reloading vehicles and assignments, so the value
    /// returned comes from the save response, not from the refreshed list.
    /// </summary>
    public async Task<UserVehicleAssignment> SaveUserVehicleAssignmentAsync(AppUser user, Vehicle vehicle, bool isActive)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/user-vehicle-assignments", new UserVehicleAssignmentRequest(
            user.UserId,
            vehicle.VehicleId,
            isActive));

        await EnsureSuccessAsync(response);
        var dto = await response.Content.ReadFromJsonAsync<UserVehicleAssignmentDto>();
        var assignment = dto!.ToAssignment();
        await RefreshVehiclesAsync();
        await RefreshUserVehicleAssignmentsAsync();
        return assignment;
    }

    public async Task RefreshDriversAsync()
    {
        // The driver list is fetched unfiltered for every user.
        var drivers = await _httpClient.GetFromJsonAsync<List<DriverDto>>("/api/drivers") ?? [];
        AppData.Replace(AppData.Drivers, drivers.Select(driver => driver.ToDriver()));
    }

    public async Task<Driver> SaveDriverAsync(
        string name,
        string mobile,
        string licenseNo,
        string status,
        string accountName,
        string accountNo,
        string bankName,
        string bankBranch,
        string ifscCode,
        string? idProofImageBase64,
        string? licenseImageBase64)
    {
        // DriverRequest takes status last, after the image fields, even though this method takes
        // it fourth. The image arguments are base64 strings and may be null.
        var response = await _httpClient.PostAsJsonAsync("/api/drivers", new DriverRequest(
            name,
            mobile,
            licenseNo,
            accountName,
            accountNo,
            bankName,
            bankBranch,
            ifscCode,
            idProofImageBase64,
            licenseImageBase64,
            status));

        await EnsureSuccessAsync(response);
        var driver = await response.Content.ReadFromJsonAsync<DriverDto>();
        return driver!.ToDriver();
    }

    public async Task<Driver> UpdateDriverAsync(
        int driverId,
        string name,
        string mobile,
        string licenseNo,
        string status,
        string accountName,
        string accountNo,
        string bankName,
        string bankBranch,
        string ifscCode,
        string? idProofImageBase64,
        string? licenseImageBase64)
    {
        var request = new DriverRequest(
            name,
            mobile,
            licenseNo,
            accountName,
            accountNo,
            bankName,
            bankBranch,
            ifscCode,
            idProofImageBase64,
            licenseImageBase64,
            status);

        // Uses the same POST-then-PUT fallback as the other updates, resending the same request
        // object.
        var response = await _httpClient.PostAsJsonAsync($"/api/drivers/{driverId}/update", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.PutAsJsonAsync($"/api/drivers/{driverId}", request);
        }

        await EnsureSuccessAsync(response);
        var driver = await response.Content.ReadFromJsonAsync<DriverDto>();
        return driver!.ToDriver();
    }

    /// <summary>
    /// Discards the created driver and reloads the whole driver list instead.
    /// </summary>
    public async Task CreateDriverAsync(Driver driver)
    {
        await SaveDriverAsync(driver.Name, driver.Mobile, driver.LicenseNo, driver.Status, driver.AccountName, driver.AccountNo, driver.BankName, driver.BankBranch, driver.IfscCode, driver.IdProofImageBase64, driver.LicenseImageBase64);
        await RefreshDriversAsync();
    }

    public async Task UpdateDriverAsync(Driver driver)
    {
        await UpdateDriverAsync(driver.DriverId, driver.Name, driver.Mobile, driver.LicenseNo, driver.Status, driver.AccountName, driver.AccountNo, driver.BankName, driver.BankBranch, driver.IfscCode, driver.IdProofImageBase64, driver.LicenseImageBase64);
        await RefreshDriversAsync();
    }

    /// <summary>
    /// Reloads drivers and then mappings after a successful delete.
    /// </summary>
    public async Task DeleteDriverAsync(Driver driver)
    {
        var response = await _httpClient.PostAsync($"/api/drivers/{driver.DriverId}/delete", null);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.DeleteAsync($"/api/drivers/{driver.DriverId}");
        }

        await EnsureSuccessAsync(response);
        await RefreshDriversAsync();
        await RefreshMappingsAsync();
    }

    public async Task RefreshMappingsAsync()
    {
        // When vehicles have not yet been loaded into AppData, a non-admin user's mapping list
        // comes out empty.
        var mappings = await _httpClient.GetFromJsonAsync<List<MappingDto>>("/api/mappings");
        var visibleVehicleIds = AppData.Vehicles.Select(vehicle => vehicle.VehicleId).ToHashSet();
        var loadedMappings = (mappings ?? [])
            .Select(mapping => mapping.ToMapping());

        // The check uses IsAdmin, not HasOperationalAdminAccess as the other scoping checks do.
        // For a signed-in non-admin whose visible vehicle ids are {3, 7}, a mapping for vehicle 5,
        // or one with no vehicle, is dropped.
        if (AppSession.CurrentUser is not null && !AppSession.IsAdmin)
        {
            loadedMappings = loadedMappings.Where(mapping => mapping.Vehicle is not null && visibleVehicleIds.Contains(mapping.Vehicle.VehicleId));
        }

        AppData.Replace(AppData.Mappings, loadedMappings);
    }

    public async Task<VehicleDriverMapping> SaveMappingAsync(Vehicle vehicle, Driver driver, string route, DateTime assignedOn)
    {
        // New mappings are always created with status "Active". This method does not reload
        // AppData.Mappings.
        var request = new MappingRequest(vehicle.VehicleId, driver.DriverId, route, assignedOn, "Active");
        var response = await _httpClient.PostAsJsonAsync("/api/mappings", request);
        await EnsureSuccessAsync(response);

        var mapping = await response.Content.ReadFromJsonAsync<MappingDto>();
        return mapping!.ToMapping();
    }

    public async Task UpdateMappingStatusAsync(VehicleDriverMapping mapping, string status)
    {
        var request = new MappingStatusRequest(status);
        // POST to the status update route first, then PUT to the standard status route when
        // ShouldRetryStandardRoute asks for it.
        var response = await _httpClient.PostAsJsonAsync($"/api/mappings/{mapping.MappingId}/status/update", request);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.PutAsJsonAsync($"/api/mappings/{mapping.MappingId}/status", request);
        }

        await EnsureSuccessAsync(response);
    }

    public async Task DeleteMappingAsync(VehicleDriverMapping mapping)
    {
        // The POST delete route is tried first, with a fallback to HTTP DELETE. Stored mappings
        // are not reloaded here.
        var response = await _httpClient.PostAsync($"/api/mappings/{mapping.MappingId}/delete", null);
        if (ShouldRetryStandardRoute(response))
        {
            response.Dispose();
            response = await _httpClient.DeleteAsync($"/api/mappings/{mapping.MappingId}");
        }

        await EnsureSuccessAsync(response);
    }
}
