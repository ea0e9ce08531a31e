// Stand-in for the Vehicle Log API (the real server is not in the repo): builds the server and maps every route
// that the app's VehicleLogApiClient calls (the first route each client method tries). Refusals from the store
// become a non-2xx status with a plain-text message, which the client shows.
namespace VehicleLogApi;

public static class ApiServer
{
    public const string DefaultUrl = "http://localhost:5015";
    public const string DefaultAdminPassword = "admin123";

    /// <summary>Builds the server. Settings: <c>--urls</c> (default http://localhost:5015) and <c>AdminPassword</c>
    /// (command line <c>--AdminPassword X</c> or environment variable <c>AdminPassword</c>; default admin123).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var adminPassword = builder.Configuration["AdminPassword"];
        builder.Services.AddSingleton(new VehicleLogStore(string.IsNullOrEmpty(adminPassword) ? DefaultAdminPassword : adminPassword));

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiException refusal) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = refusal.Status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(refusal.Message);
            }
        });
        MapRoutes(app);
        return app;
    }

    private static void MapRoutes(WebApplication app)
    {
        app.MapGet("/", () => Results.Text("Vehicle Log API stand-in is running."));

        // users
        app.MapPost("/api/auth/register", (VehicleLogStore s, RegisterRequest r) => s.Register(r));
        app.MapPost("/api/auth/login", (VehicleLogStore s, LoginRequest r) => s.Login(r));
        app.MapGet("/api/users/check/{userLoginId}", (VehicleLogStore s, string userLoginId) => s.CheckLoginId(userLoginId));
        app.MapGet("/api/users", (VehicleLogStore s, int? requestUserId) => s.GetUsers(requestUserId));
        app.MapPost("/api/users/{userId:int}/approve", (VehicleLogStore s, int userId, ApprovalRequest r) => { s.Approve(userId, r); return Results.Ok(); });
        app.MapPost("/api/users/{userId:int}/access/update", (VehicleLogStore s, int userId, AccessUpdateRequest r) => { s.UpdateAccess(userId, r); return Results.Ok(); });
        app.MapPost("/api/users/{userId:int}/disapprove", (VehicleLogStore s, int userId) => { s.Disapprove(userId); return Results.Ok(); });
        app.MapPost("/api/users/{userId:int}/delete", (VehicleLogStore s, int userId) => { s.DeleteUser(userId); return Results.Ok(); });
        app.MapPost("/api/users/change-password", (VehicleLogStore s, ChangePasswordRequest r) => { s.ChangePassword(r); return Results.Ok(); });

        // activity logs
        app.MapPost("/api/user-activity-logs", (VehicleLogStore s, ActivityLogRequest r) => s.AddActivityLog(r));
        app.MapGet("/api/user-activity-logs", (VehicleLogStore s, DateTime? fromDate, DateTime? toDate, int? userId, string? formName) =>
            s.GetActivityLogs(fromDate, toDate, userId, formName));

        // dashboard
        app.MapGet("/api/dashboard/summary", (VehicleLogStore s, int? userId) => s.GetDashboardSummary(userId));

        // organisation
        app.MapGet("/api/companies", (VehicleLogStore s) => s.GetCompanies());
        app.MapPost("/api/companies", (VehicleLogStore s, CompanyRequest r) => s.AddCompany(r));
        app.MapGet("/api/branches", (VehicleLogStore s) => s.GetBranches());
        app.MapPost("/api/branches", (VehicleLogStore s, BranchRequest r) => s.AddBranch(r));
        app.MapGet("/api/departments", (VehicleLogStore s) => s.GetDepartments());
        app.MapPost("/api/departments", (VehicleLogStore s, DepartmentRequest r) => s.AddDepartment(r));

        // vehicles and drivers
        app.MapGet("/api/vehicles", (VehicleLogStore s, int? userId) => s.GetVehicles(userId));
        app.MapPost("/api/vehicles", (VehicleLogStore s, VehicleRequest r) => s.AddVehicle(r));
        app.MapPost("/api/vehicles/{vehicleId:int}/update", (VehicleLogStore s, int vehicleId, VehicleRequest r) => s.UpdateVehicle(vehicleId, r));
        app.MapPost("/api/vehicles/{vehicleId:int}/delete", (VehicleLogStore s, int vehicleId) => { s.DeleteVehicle(vehicleId); return Results.Ok(); });
        app.MapGet("/api/drivers", (VehicleLogStore s) => s.GetDrivers());
        app.MapPost("/api/drivers", (VehicleLogStore s, DriverRequest r) => s.AddDriver(r));
        app.MapPost("/api/drivers/{driverId:int}/update", (VehicleLogStore s, int driverId, DriverRequest r) => s.UpdateDriver(driverId, r));
        app.MapPost("/api/drivers/{driverId:int}/delete", (VehicleLogStore s, int driverId) => { s.DeleteDriver(driverId); return Results.Ok(); });
        app.MapPost("/api/drivers/{driverId:int}/call", (VehicleLogStore s, int driverId) => s.CallDriver(driverId));

        // mappings and assignments
        app.MapGet("/api/mappings", (VehicleLogStore s) => s.GetMappings());
        app.MapPost("/api/mappings", (VehicleLogStore s, MappingRequest r) => s.SaveMapping(r));
        app.MapPost("/api/mappings/{mappingId:int}/status/update", (VehicleLogStore s, int mappingId, MappingStatusRequest r) => { s.SetMappingStatus(mappingId, r); return Results.Ok(); });
        app.MapPost("/api/mappings/{mappingId:int}/delete", (VehicleLogStore s, int mappingId) => { s.DeleteMapping(mappingId); return Results.Ok(); });
        app.MapGet("/api/user-vehicle-assignments", (VehicleLogStore s, int? userId) => s.GetAssignments(userId));
        app.MapPost("/api/user-vehicle-assignments", (VehicleLogStore s, AssignmentRequest r) => s.SaveAssignment(r));

        // register settings and vehicle logs
        app.MapGet("/api/settings/register", (VehicleLogStore s) => s.GetRegisterSettings());
        app.MapPost("/api/settings/register", (VehicleLogStore s, RegisterSettingsRequest r) => s.SaveRegisterSettings(r));
        app.MapGet("/api/logs", (VehicleLogStore s, int? vehicleId, int? userId) => s.GetVehicleLogs(vehicleId, userId));
        app.MapPost("/api/logs", (VehicleLogStore s, LogRequest r) => s.AddVehicleLog(r));
        app.MapGet("/api/reports/vehicle-wise-log", (VehicleLogStore s, int? vehicleId, int? userId) => s.GetVehicleLogs(vehicleId, userId));

        // trips
        app.MapGet("/api/trips", (VehicleLogStore s, [AsParameters] TripFilter f) => s.GetTrips(f));
        app.MapPost("/api/trips", (VehicleLogStore s, TripOpenRequest r) => s.OpenTrip(r));
        app.MapGet("/api/trips/{tripId:int}/logs", (VehicleLogStore s, int tripId) => s.GetTripLogs(tripId));
        app.MapPost("/api/trips/{tripId:int}/entries", (VehicleLogStore s, int tripId, TripEntryRequest r) => s.AddTripEntry(tripId, r));
        app.MapPost("/api/trips/{tripId:int}/entries/{logId:int}/update", (VehicleLogStore s, int tripId, int logId, TripEntryRequest r) => s.EditTripEntry(tripId, logId, r));
        app.MapPost("/api/trips/{tripId:int}/entries/{logId:int}/delete", (VehicleLogStore s, int tripId, int logId, TripDeleteRequest? r) => s.DeleteTripEntry(tripId, logId, r));
        app.MapPost("/api/trips/{tripId:int}/close", (VehicleLogStore s, int tripId, TripCloseRequest r) => s.CloseTrip(tripId, r));
        app.MapPost("/api/trips/{tripId:int}/delete", (VehicleLogStore s, int tripId, TripDeleteRequest? r) => { s.DeleteTrip(tripId); return Results.Ok(); });
        app.MapGet("/api/reports/trip-fuel-expenses", (VehicleLogStore s, [AsParameters] TripFilter f, string? reportView, string? amountView) =>
            s.GetTripFuelReport(f, reportView, amountView));
    }
}
