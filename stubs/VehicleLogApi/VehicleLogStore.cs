// Stand-in for the Vehicle Log API (the real server is not in the repo): the data, kept in memory, and the
// rules, as the app's VehicleLogApiClient and its pages expect them. One instance per server (a singleton).
namespace VehicleLogApi;

/// <summary>A refusal: the status code and the plain-text message that the app shows.</summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class VehicleLogStore
{
    private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

    private readonly Lock _lock = new();
    private readonly List<User> _users = [];
    private readonly List<ActivityLogDto> _activityLogs = [];
    private readonly List<Company> _companies = [];
    private readonly List<Branch> _branches = [];
    private readonly List<Department> _departments = [];
    private readonly List<Vehicle> _vehicles = [];
    private readonly List<Driver> _drivers = [];
    private readonly List<Mapping> _mappings = [];
    private readonly List<Assignment> _assignments = [];
    private readonly List<VehicleLog> _vehicleLogs = [];
    private readonly List<Trip> _trips = [];
    private readonly List<TripLog> _tripLogs = [];
    private int _nextId = 1;
    private int _registerStartHour = 9;

    public VehicleLogStore(string adminPassword)
    {
        _users.Add(new User
        {
            UserId = NextId(), FullName = "Administrator", UserLoginId = "admin", Password = adminPassword,
            Role = "Administrator", IsApproved = true, IsActive = true,
        });
    }

    private int NextId() => _nextId++;
    private static string S(string? value) => value?.Trim() ?? "";
    private static ApiException BadRequest(string message) => new(StatusCodes.Status400BadRequest, message);
    // A missing record is a 400, not a 404: on 404 or 405 the client retries a PUT/DELETE form, which this
    // stand-in does not have, and the message would be lost.
    private static ApiException NotFound(string message) => new(StatusCodes.Status400BadRequest, message);
    private static ApiException Conflict(string message) => new(StatusCodes.Status409Conflict, message);

    // ---- users ----

    public UserDto Register(RegisterRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.FullName) || string.IsNullOrWhiteSpace(request.MobileNo)
                || string.IsNullOrWhiteSpace(request.UserLoginId) || string.IsNullOrEmpty(request.Password))
                throw BadRequest("Name, mobile, user id, and password are required.");
            if (FindUser(request.UserLoginId) is not null)
                throw Conflict("This user id already exists. Please choose another user id.");
            var user = new User
            {
                UserId = NextId(), FullName = S(request.FullName), MobileNo = S(request.MobileNo), UserLoginId = S(request.UserLoginId),
                Password = request.Password, DateOfBirth = request.DateOfBirth, Role = "Operator",
            };
            _users.Add(user);
            return ToDto(user, withPassword: false);
        }
    }

    public UserAvailabilityDto CheckLoginId(string userLoginId)
    {
        lock (_lock) return new UserAvailabilityDto(S(userLoginId), !string.IsNullOrWhiteSpace(userLoginId) && FindUser(userLoginId) is null);
    }

    public UserDto Login(LoginRequest request)
    {
        lock (_lock)
        {
            var user = FindUser(request.UserLoginId);
            if (user is null || user.Password != (request.Password ?? ""))
                throw new ApiException(StatusCodes.Status401Unauthorized, "Invalid user id or password.");
            if (!user.IsApproved || !user.IsActive)
                throw new ApiException(StatusCodes.Status401Unauthorized, "This user is not approved or not active.");
            if (user.ExpiryDate is { } expiry && expiry.Date < DateTime.Today)
                throw new ApiException(StatusCodes.Status401Unauthorized, "This user's access has expired.");
            return ToDto(user, withPassword: false);
        }
    }

    public List<UserDto> GetUsers(int? requestUserId)
    {
        lock (_lock)
        {
            var showPasswords = requestUserId is { } id && GetUserOrNull(id)?.Role.Equals("Administrator", IgnoreCase) == true;
            return _users.Select(user => ToDto(user, showPasswords)).ToList();
        }
    }

    public void Approve(int userId, ApprovalRequest request)
    {
        lock (_lock)
        {
            var user = GetUser(userId);
            SetAccess(user, request.RoleName, request.CompanyId, request.BranchId, request.DepartmentId, request.PermissionCsv, request.ExpiryDate);
            user.IsApproved = true;
            user.IsActive = true;
        }
    }

    public void UpdateAccess(int userId, AccessUpdateRequest request)
    {
        lock (_lock)
        {
            var user = GetUser(userId);
            SetAccess(user, request.RoleName, request.CompanyId, request.BranchId, request.DepartmentId, request.PermissionCsv, request.ExpiryDate);
            user.IsApproved = request.IsApproved ?? user.IsApproved;
            user.IsActive = request.IsActive ?? user.IsActive;
        }
    }

    private static void SetAccess(User user, string? role, int? companyId, int? branchId, int? departmentId, string? permissions, DateTime? expiry)
    {
        user.Role = string.IsNullOrWhiteSpace(role) ? "Operator" : role.Trim();
        user.CompanyId = companyId;
        user.BranchId = branchId;
        user.DepartmentId = departmentId;
        user.PermissionCsv = S(permissions);
        user.ExpiryDate = expiry;
    }

    public void Disapprove(int userId)
    {
        lock (_lock)
        {
            var user = GetUser(userId);
            user.IsApproved = false;
            user.IsActive = false;
        }
    }

    public void DeleteUser(int userId)
    {
        lock (_lock)
        {
            _users.Remove(GetUser(userId));
            _assignments.RemoveAll(assignment => assignment.UserId == userId);
        }
    }

    public void ChangePassword(ChangePasswordRequest request)
    {
        lock (_lock)
        {
            var user = GetUser(request.UserId);
            if (user.Password != (request.OldPassword ?? ""))
                throw BadRequest("The old password is not correct.");
            if (string.IsNullOrEmpty(request.NewPassword))
                throw BadRequest("Enter a new password.");
            user.Password = request.NewPassword;
        }
    }

    private User? FindUser(string? userLoginId) =>
        _users.FirstOrDefault(user => user.UserLoginId.Equals(S(userLoginId), IgnoreCase));

    private User? GetUserOrNull(int? userId) => _users.FirstOrDefault(user => user.UserId == userId);

    private User GetUser(int userId) => GetUserOrNull(userId) ?? throw NotFound("User not found.");

    private string UserName(int? userId) => GetUserOrNull(userId) is { } user
        ? (string.IsNullOrWhiteSpace(user.FullName) ? user.UserLoginId : user.FullName)
        : "";

    private UserDto ToDto(User user, bool withPassword) => new(
        user.UserId, user.FullName, user.Email, user.MobileNo, user.UserLoginId, user.Role,
        _companies.FirstOrDefault(c => c.CompanyId == user.CompanyId)?.CompanyName ?? "",
        _branches.FirstOrDefault(b => b.BranchId == user.BranchId)?.BranchName ?? "",
        _departments.FirstOrDefault(d => d.DepartmentId == user.DepartmentId)?.DepartmentName ?? "",
        user.IsActive, user.IsApproved, user.DateOfBirth, user.ExpiryDate, user.CompanyId, user.BranchId, user.DepartmentId,
        user.PermissionCsv, withPassword ? user.Password : "");

    // ---- activity logs ----

    public ActivityLogDto AddActivityLog(ActivityLogRequest request)
    {
        lock (_lock)
        {
            var log = new ActivityLogDto(NextId(), request.UserId, S(request.UserLoginId), S(request.UserName), S(request.FormName),
                S(request.ActionName), S(request.EntityName), request.EntityId, S(request.Description), DateTime.Now);
            _activityLogs.Add(log);
            return log;
        }
    }

    public List<ActivityLogDto> GetActivityLogs(DateTime? fromDate, DateTime? toDate, int? userId, string? formName)
    {
        lock (_lock)
        {
            return _activityLogs
                .Where(log => fromDate is null || log.CreatedOn.Date >= fromDate.Value.Date)
                .Where(log => toDate is null || log.CreatedOn.Date <= toDate.Value.Date)
                .Where(log => userId is null || log.UserId == userId)
                .Where(log => string.IsNullOrWhiteSpace(formName) || log.FormName.Equals(formName.Trim(), IgnoreCase))
                .OrderByDescending(log => log.CreatedOn).ThenByDescending(log => log.LogId)
                .ToList();
        }
    }

    // ---- organisation ----

    public List<CompanyDto> GetCompanies() { lock (_lock) return _companies.Select(ToDto).ToList(); }
    public List<BranchDto> GetBranches() { lock (_lock) return _branches.Select(ToDto).ToList(); }
    public List<DepartmentDto> GetDepartments() { lock (_lock) return _departments.Select(ToDto).ToList(); }

    public CompanyDto AddCompany(CompanyRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.CompanyName)) throw BadRequest("Enter a company name.");
            var company = new Company { CompanyId = NextId(), CompanyName = S(request.CompanyName), Address = S(request.Address), Status = S(request.Status) };
            _companies.Add(company);
            return ToDto(company);
        }
    }

    public BranchDto AddBranch(BranchRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.BranchName)) throw BadRequest("Enter a branch name.");
            GetCompany(request.CompanyId);
            var branch = new Branch
            {
                BranchId = NextId(), CompanyId = request.CompanyId, BranchName = S(request.BranchName), Address = S(request.Address), Status = S(request.Status),
            };
            _branches.Add(branch);
            return ToDto(branch);
        }
    }

    public DepartmentDto AddDepartment(DepartmentRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.DepartmentName)) throw BadRequest("Enter a department name.");
            GetCompany(request.CompanyId);
            if (request.BranchId is { } branchId && !_branches.Any(b => b.BranchId == branchId && b.CompanyId == request.CompanyId))
                throw BadRequest("Branch not found for this company.");
            var department = new Department
            {
                DepartmentId = NextId(), CompanyId = request.CompanyId, BranchId = request.BranchId,
                DepartmentName = S(request.DepartmentName), Status = S(request.Status),
            };
            _departments.Add(department);
            return ToDto(department);
        }
    }

    private Company GetCompany(int companyId) =>
        _companies.FirstOrDefault(c => c.CompanyId == companyId) ?? throw BadRequest("Company not found.");

    private string CompanyName(int companyId) => _companies.FirstOrDefault(c => c.CompanyId == companyId)?.CompanyName ?? "";

    private CompanyDto ToDto(Company c) => new(c.CompanyId, c.CompanyName, c.Address, c.Status);
    private BranchDto ToDto(Branch b) => new(b.BranchId, b.CompanyId, CompanyName(b.CompanyId), b.BranchName, b.Address, b.Status);
    private DepartmentDto ToDto(Department d) => new(d.DepartmentId, d.CompanyId, CompanyName(d.CompanyId), d.BranchId,
        _branches.FirstOrDefault(b => b.BranchId == d.BranchId)?.BranchName ?? "", d.DepartmentName, d.Status);

    // ---- vehicles ----

    public List<VehicleDto> GetVehicles(int? userId)
    {
        lock (_lock)
        {
            var visible = userId is null ? null : VisibleVehicleIds(userId.Value);
            return _vehicles.Where(v => visible is null || visible.Contains(v.VehicleId)).Select(ToDto).ToList();
        }
    }

    public VehicleDto AddVehicle(VehicleRequest request)
    {
        lock (_lock)
        {
            var vehicle = new Vehicle { CreatedByUserId = request.CreatedByUserId };
            SetVehicle(vehicle, request);
            vehicle.VehicleId = NextId();
            _vehicles.Add(vehicle);
            return ToDto(vehicle);
        }
    }

    public VehicleDto UpdateVehicle(int vehicleId, VehicleRequest request)
    {
        lock (_lock)
        {
            var vehicle = GetVehicle(vehicleId);
            SetVehicle(vehicle, request);
            return ToDto(vehicle);
        }
    }

    private void SetVehicle(Vehicle vehicle, VehicleRequest request)
    {
        var number = S(request.VehicleNo).ToUpperInvariant();
        if (number.Length == 0) throw BadRequest("Enter a vehicle number.");
        if (_vehicles.Any(v => v.VehicleId != vehicle.VehicleId && v.VehicleNo.Equals(number, IgnoreCase)))
            throw Conflict($"Vehicle number {number} already exists.");
        vehicle.VehicleNo = number;
        vehicle.VehicleType = S(request.VehicleType);
        vehicle.FuelType = S(request.FuelType);
        vehicle.Status = S(request.Status);
    }

    public void DeleteVehicle(int vehicleId)
    {
        lock (_lock)
        {
            var vehicle = GetVehicle(vehicleId);
            if (_trips.Any(t => t.VehicleId == vehicleId) || _vehicleLogs.Any(l => l.VehicleId == vehicleId))
                throw Conflict($"Cannot delete vehicle {vehicle.VehicleNo} because trip log or vehicle log history already exists for it.");
            _vehicles.Remove(vehicle);
            _assignments.RemoveAll(a => a.VehicleId == vehicleId);
            _mappings.RemoveAll(m => m.VehicleId == vehicleId);
        }
    }

    private Vehicle GetVehicle(int vehicleId) =>
        _vehicles.FirstOrDefault(v => v.VehicleId == vehicleId) ?? throw NotFound("Vehicle not found.");

    private string VehicleNo(int vehicleId) => _vehicles.FirstOrDefault(v => v.VehicleId == vehicleId)?.VehicleNo ?? "";

    /// <summary>The vehicles a user may see: those actively assigned to them and those they created.</summary>
    private HashSet<int> VisibleVehicleIds(int userId) =>
        _assignments.Where(a => a.UserId == userId && a.IsActive).Select(a => a.VehicleId)
            .Concat(_vehicles.Where(v => v.CreatedByUserId == userId).Select(v => v.VehicleId))
            .ToHashSet();

    private VehicleDto ToDto(Vehicle v) => new(v.VehicleId, v.VehicleNo, v.VehicleType, v.FuelType, v.Status, v.CreatedByUserId,
        string.Join(", ", _assignments.Where(a => a.VehicleId == v.VehicleId && a.IsActive).Select(a => UserName(a.UserId)).Where(n => n.Length > 0)));

    // ---- drivers ----

    public List<DriverDto> GetDrivers() { lock (_lock) return _drivers.Select(ToDto).ToList(); }

    public DriverDto AddDriver(DriverRequest request)
    {
        lock (_lock)
        {
            var driver = new Driver();
            SetDriver(driver, request);
            driver.DriverId = NextId();
            _drivers.Add(driver);
            return ToDto(driver);
        }
    }

    public DriverDto UpdateDriver(int driverId, DriverRequest request)
    {
        lock (_lock)
        {
            var driver = GetDriver(driverId);
            SetDriver(driver, request);
            return ToDto(driver);
        }
    }

    private void SetDriver(Driver driver, DriverRequest request)
    {
        var mobile = S(request.MobileNo);
        var licence = S(request.LicenseNo);
        if (string.IsNullOrWhiteSpace(request.DriverName)) throw BadRequest("Enter a driver name.");
        if (mobile.Length > 0 && _drivers.Any(d => d.DriverId != driver.DriverId && d.MobileNo.Equals(mobile, IgnoreCase)))
            throw Conflict($"A driver with mobile number {mobile} already exists.");
        if (licence.Length > 0 && _drivers.Any(d => d.DriverId != driver.DriverId && d.LicenseNo.Equals(licence, IgnoreCase)))
            throw Conflict($"A driver with licence number {licence} already exists.");
        driver.DriverName = S(request.DriverName);
        driver.MobileNo = mobile;
        driver.LicenseNo = licence;
        driver.AccountName = S(request.AccountName);
        driver.AccountNo = S(request.AccountNo);
        driver.BankName = S(request.BankName);
        driver.BankBranch = S(request.BankBranch);
        driver.IfscCode = S(request.IfscCode);
        driver.IdProofImageBase64 = S(request.IdProofImageBase64);
        driver.LicenseImageBase64 = S(request.LicenseImageBase64);
        driver.Status = S(request.Status);
    }

    public void DeleteDriver(int driverId)
    {
        lock (_lock)
        {
            var driver = GetDriver(driverId);
            if (_trips.Any(t => t.DriverId == driverId) || _vehicleLogs.Any(l => l.DriverId == driverId))
                throw Conflict($"Cannot delete driver {driver.DriverName} because trip log or vehicle log history already exists for it.");
            _drivers.Remove(driver);
            _mappings.RemoveAll(m => m.DriverId == driverId);
        }
    }

    public CallDriverResponse CallDriver(int driverId)
    {
        lock (_lock) return new CallDriverResponse("tel:" + GetDriver(driverId).MobileNo);
    }

    private Driver GetDriver(int driverId) =>
        _drivers.FirstOrDefault(d => d.DriverId == driverId) ?? throw NotFound("Driver not found.");

    private DriverDto ToDto(Driver d) => new(d.DriverId, d.DriverName, d.MobileNo, d.LicenseNo, d.AccountName, d.AccountNo,
        d.BankName, d.BankBranch, d.IfscCode, d.IdProofImageBase64, d.LicenseImageBase64, d.Status);

    // ---- vehicle-driver mappings ----

    public List<MappingDto> GetMappings() { lock (_lock) return _mappings.Select(ToDto).ToList(); }

    public MappingDto SaveMapping(MappingRequest request)
    {
        lock (_lock)
        {
            RequireVehicleAndDriver(request.VehicleId, request.DriverId);
            var mapping = _mappings.FirstOrDefault(m => m.VehicleId == request.VehicleId && m.DriverId == request.DriverId);
            if (mapping is null)
            {
                mapping = new Mapping { MappingId = NextId(), VehicleId = request.VehicleId, DriverId = request.DriverId };
                _mappings.Add(mapping);
            }

            mapping.RouteName = S(request.RouteName);
            mapping.AssignedOn = request.AssignedOn ?? DateTime.Today;
            mapping.Status = "Active";
            return ToDto(mapping);
        }
    }

    public void SetMappingStatus(int mappingId, MappingStatusRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.Status)) throw BadRequest("Enter a status.");
            GetMapping(mappingId).Status = S(request.Status);
        }
    }

    public void DeleteMapping(int mappingId)
    {
        lock (_lock) _mappings.Remove(GetMapping(mappingId));
    }

    private Mapping GetMapping(int mappingId) =>
        _mappings.FirstOrDefault(m => m.MappingId == mappingId) ?? throw NotFound("Mapping not found.");

    private void RequireVehicleAndDriver(int vehicleId, int driverId)
    {
        if (!_vehicles.Any(v => v.VehicleId == vehicleId)) throw BadRequest("Vehicle not found.");
        if (!_drivers.Any(d => d.DriverId == driverId)) throw BadRequest("Driver not found.");
    }

    private MappingDto ToDto(Mapping m)
    {
        var driver = _drivers.FirstOrDefault(d => d.DriverId == m.DriverId);
        return new MappingDto(m.MappingId, m.VehicleId, VehicleNo(m.VehicleId), m.DriverId, driver?.DriverName ?? "", driver?.MobileNo ?? "",
            m.RouteName, m.AssignedOn, m.Status);
    }

    // ---- user-vehicle assignments ----

    public List<AssignmentDto> GetAssignments(int? userId)
    {
        lock (_lock) return _assignments.Where(a => userId is null || a.UserId == userId).Select(ToDto).ToList();
    }

    public AssignmentDto SaveAssignment(AssignmentRequest request)
    {
        lock (_lock)
        {
            if (GetUserOrNull(request.UserId) is null) throw BadRequest("User not found.");
            if (!_vehicles.Any(v => v.VehicleId == request.VehicleId)) throw BadRequest("Vehicle not found.");
            var assignment = _assignments.FirstOrDefault(a => a.UserId == request.UserId && a.VehicleId == request.VehicleId);
            if (assignment is null)
            {
                assignment = new Assignment { AssignmentId = NextId(), UserId = request.UserId, VehicleId = request.VehicleId, AssignedOn = DateTime.Now };
                _assignments.Add(assignment);
            }
            else if (request.IsActive && !assignment.IsActive)
            {
                assignment.AssignedOn = DateTime.Now;
            }

            assignment.IsActive = request.IsActive;
            return ToDto(assignment);
        }
    }

    private AssignmentDto ToDto(Assignment a)
    {
        var user = GetUserOrNull(a.UserId);
        return new AssignmentDto(a.AssignmentId, a.UserId, user?.FullName ?? "", user?.UserLoginId ?? "", a.VehicleId, VehicleNo(a.VehicleId),
            a.IsActive, a.AssignedOn);
    }

    // ---- register settings and vehicle logs ----

    public RegisterSettingsDto GetRegisterSettings()
    {
        lock (_lock) return new RegisterSettingsDto(_registerStartHour, _registerStartHour); // 24 hours: it ends at the next day's start hour
    }

    public RegisterSettingsDto SaveRegisterSettings(RegisterSettingsRequest request)
    {
        lock (_lock)
        {
            if (request.StartHour is < 0 or > 23) throw BadRequest("The register start hour must be from 0 to 23.");
            _registerStartHour = request.StartHour;
            return new RegisterSettingsDto(_registerStartHour, _registerStartHour);
        }
    }

    public List<LogDto> GetVehicleLogs(int? vehicleId, int? userId)
    {
        lock (_lock)
        {
            var visible = userId is null ? null : VisibleVehicleIds(userId.Value);
            return _vehicleLogs
                .Where(l => vehicleId is null || l.VehicleId == vehicleId)
                .Where(l => visible is null || visible.Contains(l.VehicleId))
                .OrderByDescending(l => l.LogDate).ThenByDescending(l => l.LogId)
                .Select(ToDto).ToList();
        }
    }

    public LogDto AddVehicleLog(LogRequest request)
    {
        lock (_lock)
        {
            RequireVehicleAndDriver(request.VehicleId, request.DriverId);
            // The register window is the 24 hours from the start hour that hold the log's date and time.
            var start = request.LogDate.Date.AddHours(_registerStartHour);
            if (request.LogDate < start) start = start.AddDays(-1);
            var log = new VehicleLog
            {
                LogId = NextId(), LogDate = request.LogDate, RegisterStart = start, RegisterEnd = start.AddHours(24),
                VehicleId = request.VehicleId, DriverId = request.DriverId, EnteredByUserId = request.EnteredByUserId,
                EnteredByUserName = UserName(request.EnteredByUserId), StartKm = request.StartKm, EndKm = request.EndKm,
                RouteName = S(request.RouteName), Remarks = S(request.Remarks),
            };
            _vehicleLogs.Add(log);
            return ToDto(log);
        }
    }

    private LogDto ToDto(VehicleLog l)
    {
        var driver = _drivers.FirstOrDefault(d => d.DriverId == l.DriverId);
        return new LogDto(l.LogId, l.LogDate, l.RegisterStart, l.RegisterEnd, l.VehicleId, VehicleNo(l.VehicleId), l.DriverId,
            driver?.DriverName ?? "", driver?.MobileNo ?? "", l.EnteredByUserId, l.EnteredByUserName, l.StartKm, l.EndKm,
            l.EndKm - l.StartKm, l.RouteName, l.Remarks);
    }

    // ---- trips ----

    public List<TripDto> GetTrips(TripFilter filter)
    {
        lock (_lock) return MatchingTrips(filter).OrderByDescending(t => t.StartDateTime).ThenByDescending(t => t.TripId).Select(ToDto).ToList();
    }

    public TripDto OpenTrip(TripOpenRequest request)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.BiltyNo) || request.VehicleId <= 0 || request.DriverId <= 0)
                throw BadRequest("Bilty No, Vehicle and Driver are required.");
            RequireVehicleAndDriver(request.VehicleId, request.DriverId);
            var now = DateTime.Now;
            var startLocation = S(request.StartLocation ?? request.CurrentLocation);
            var trip = new Trip
            {
                TripId = NextId(), BiltyNo = S(request.BiltyNo), VehicleId = request.VehicleId, TransporterName = S(request.TransporterName),
                DriverId = request.DriverId, StartLocation = startLocation, StartDateTime = now, Status = "Open",
                StartOdometer = request.OdometerReading, CreatedByUserId = request.UserId, CreatedByUserName = UserName(request.UserId),
            };
            _trips.Add(trip);
            AddTripLog(trip.TripId, "Open", now, request.DieselQty, request.DieselAmount, request.Expenses, request.OdometerReading,
                S(request.CurrentLocation ?? request.StartLocation), S(request.Remark), request.UserId);
            return ToDto(trip);
        }
    }

    public TripDto AddTripEntry(int tripId, TripEntryRequest request)
    {
        lock (_lock)
        {
            var trip = GetTrip(tripId);
            if (!trip.Status.Equals("Open", IgnoreCase)) throw BadRequest("Entries can be added to open trips only.");
            AddTripLog(tripId, "Entry", DateTime.Now, request.DieselQty, request.DieselAmount, request.Expenses, request.OdometerReading,
                S(request.CurrentLocation), S(request.Remark), request.UserId);
            return ToDto(trip);
        }
    }

    public TripDto EditTripEntry(int tripId, int logId, TripEntryRequest request)
    {
        lock (_lock)
        {
            var trip = GetTrip(tripId);
            var log = GetLiveTripLog(tripId, logId);
            log.IsDeleted = true;
            AddTripLog(tripId, log.ActionType, log.EntryDateTime, request.DieselQty, request.DieselAmount, request.Expenses,
                request.OdometerReading, S(request.CurrentLocation), S(request.Remark), request.UserId);
            return ToDto(trip);
        }
    }

    public TripDto DeleteTripEntry(int tripId, int logId, TripDeleteRequest? request)
    {
        lock (_lock)
        {
            var trip = GetTrip(tripId);
            GetLiveTripLog(tripId, logId).IsDeleted = true;
            AddTripLog(tripId, "Delete", DateTime.Now, 0, 0, 0, 0, "", S(request?.Remark), request?.UserId);
            return ToDto(trip);
        }
    }

    public TripDto CloseTrip(int tripId, TripCloseRequest request)
    {
        lock (_lock)
        {
            var trip = GetTrip(tripId);
            if (!trip.Status.Equals("Open", IgnoreCase)) throw BadRequest("This trip is already closed.");
            trip.Status = "Closed";
            trip.EndDateTime = request.EndDateTime ?? DateTime.Now;
            trip.EndLocation = S(request.EndLocation);
            AddTripLog(tripId, "Close", trip.EndDateTime.Value, 0, 0, 0, request.OdometerReading, trip.EndLocation, S(request.Remark), request.UserId);
            return ToDto(trip);
        }
    }

    public void DeleteTrip(int tripId)
    {
        lock (_lock)
        {
            _trips.Remove(GetTrip(tripId));
            _tripLogs.RemoveAll(l => l.TripId == tripId);
        }
    }

    public List<TripLogDto> GetTripLogs(int tripId)
    {
        lock (_lock)
        {
            GetTrip(tripId);
            return _tripLogs.Where(l => l.TripId == tripId).OrderBy(l => l.LogId).Select(ToDto).ToList();
        }
    }

    /// <summary>Diesel and expenses summed by day over the live logs of the matching trips, per trip (vehicle, bilty,
    /// transporter) or per vehicle; rows whose shown amounts (per amountView) are all zero are left out.</summary>
    public List<TripFuelReportDto> GetTripFuelReport(TripFilter filter, string? reportView, string? amountView)
    {
        lock (_lock)
        {
            var vehicleOnly = S(reportView).Equals("Vehicle Only", IgnoreCase);
            var view = S(amountView);
            var showFuel = !view.Equals("Expense", IgnoreCase);
            var showExpense = !view.Equals("Fuel", IgnoreCase);
            var trips = MatchingTrips(filter).ToDictionary(t => t.TripId);
            return _tripLogs
                .Where(l => trips.ContainsKey(l.TripId) && IsLive(l))
                .GroupBy(l =>
                {
                    var trip = trips[l.TripId];
                    return (Day: l.EntryDateTime.Date, trip.VehicleId, Bilty: vehicleOnly ? "" : trip.BiltyNo, Transporter: vehicleOnly ? "" : trip.TransporterName);
                })
                .Select(g => new TripFuelReportDto(g.Key.Day, VehicleNo(g.Key.VehicleId), g.Key.Bilty, g.Key.Transporter,
                    g.Sum(l => l.DieselQty), g.Sum(l => l.DieselAmount), g.Sum(l => l.Expenses)))
                .Where(r => (showFuel && (r.TotalQty != 0 || r.TotalFuelAmount != 0)) || (showExpense && r.TotalExpenses != 0))
                .OrderBy(r => r.EntryDate).ThenBy(r => r.VehicleNo).ThenBy(r => r.BiltyNo).ThenBy(r => r.TransporterName)
                .ToList();
        }
    }

    private IEnumerable<Trip> MatchingTrips(TripFilter f) => _trips
        .Where(t => string.IsNullOrWhiteSpace(f.Status) || t.Status.Equals(f.Status.Trim(), IgnoreCase))
        .Where(t => f.FromDate is null || t.StartDateTime.Date >= f.FromDate.Value.Date)
        .Where(t => f.ToDate is null || t.StartDateTime.Date <= f.ToDate.Value.Date)
        .Where(t => f.VehicleId is null || t.VehicleId == f.VehicleId)
        .Where(t => string.IsNullOrWhiteSpace(f.Transporter) || t.TransporterName.Contains(f.Transporter.Trim(), IgnoreCase))
        .Where(t => string.IsNullOrWhiteSpace(f.BiltyNo) || t.BiltyNo.Contains(f.BiltyNo.Trim(), IgnoreCase))
        .Where(t => f.UserId is null || t.CreatedByUserId == f.UserId);

    private Trip GetTrip(int tripId) => _trips.FirstOrDefault(t => t.TripId == tripId) ?? throw NotFound("Trip not found.");

    private TripLog GetLiveTripLog(int tripId, int logId)
    {
        var log = _tripLogs.FirstOrDefault(l => l.TripId == tripId && l.LogId == logId) ?? throw NotFound("Trip entry not found.");
        if (!IsLive(log)) throw BadRequest("This entry was already replaced or deleted.");
        return log;
    }

    private static bool IsLive(TripLog log) => !log.IsDeleted && !log.ActionType.Equals("Delete", IgnoreCase);

    private void AddTripLog(int tripId, string action, DateTime time, decimal qty, decimal amount, decimal expenses, decimal odometer,
        string location, string remark, int? userId) =>
        _tripLogs.Add(new TripLog
        {
            LogId = NextId(), TripId = tripId, ActionType = action, EntryDateTime = time, DieselQty = qty, DieselAmount = amount,
            Expenses = expenses, OdometerReading = odometer, CurrentLocation = location, Remark = remark, UserName = UserName(userId),
        });

    private TripDto ToDto(Trip t)
    {
        var live = _tripLogs.Where(l => l.TripId == t.TripId && IsLive(l)).OrderBy(l => l.EntryDateTime).ThenBy(l => l.LogId).ToList();
        // The start reading follows an edit of the Open entry; the current one is the highest live reading.
        var start = live.FirstOrDefault(l => l.ActionType.Equals("Open", IgnoreCase))?.OdometerReading ?? t.StartOdometer;
        var current = live.Count == 0 ? start : live.Max(l => l.OdometerReading);
        var driver = _drivers.FirstOrDefault(d => d.DriverId == t.DriverId);
        return new TripDto(t.TripId, t.BiltyNo, t.VehicleId, VehicleNo(t.VehicleId), t.TransporterName, t.DriverId, driver?.DriverName ?? "",
            t.StartLocation, t.EndLocation, t.StartDateTime, t.EndDateTime, t.Status,
            live.Sum(l => l.DieselQty), live.Sum(l => l.DieselAmount), live.Sum(l => l.Expenses), start, current, current - start,
            live.LastOrDefault()?.Remark ?? "", t.CreatedByUserId, t.CreatedByUserName);
    }

    private static TripLogDto ToDto(TripLog l) => new(l.LogId, l.TripId, l.ActionType, l.EntryDateTime, l.DieselQty, l.DieselAmount,
        l.Expenses, l.OdometerReading, l.CurrentLocation, l.Remark, l.UserName, l.IsDeleted);

    // ---- dashboard ----

    public DashboardSummaryDto GetDashboardSummary(int? userId)
    {
        lock (_lock)
        {
            var trips = MatchingTrips(new TripFilter(null, null, null, null, null, null, userId)).ToList();
            var vehicles = userId is null ? _vehicles.Count : VisibleVehicleIds(userId.Value).Count;
            return new DashboardSummaryDto(vehicles, _drivers.Count, trips.Count,
                trips.Count(t => t.Status.Equals("Open", IgnoreCase)), trips.Count(t => t.Status.Equals("Closed", IgnoreCase)));
        }
    }

    // ---- stored rows ----

    private sealed class User
    {
        public int UserId;
        public string FullName = "", Email = "", MobileNo = "", UserLoginId = "", Password = "", Role = "Operator", PermissionCsv = "";
        public bool IsActive, IsApproved;
        public DateTime? DateOfBirth, ExpiryDate;
        public int? CompanyId, BranchId, DepartmentId;
    }

    private sealed class Company { public int CompanyId; public string CompanyName = "", Address = "", Status = ""; }
    private sealed class Branch { public int BranchId, CompanyId; public string BranchName = "", Address = "", Status = ""; }
    private sealed class Department { public int DepartmentId, CompanyId; public int? BranchId; public string DepartmentName = "", Status = ""; }

    private sealed class Vehicle
    {
        public int VehicleId;
        public int? CreatedByUserId;
        public string VehicleNo = "", VehicleType = "", FuelType = "", Status = "";
    }

    private sealed class Driver
    {
        public int DriverId;
        public string DriverName = "", MobileNo = "", LicenseNo = "", AccountName = "", AccountNo = "", BankName = "", BankBranch = "",
            IfscCode = "", IdProofImageBase64 = "", LicenseImageBase64 = "", Status = "";
    }

    private sealed class Mapping { public int MappingId, VehicleId, DriverId; public string RouteName = "", Status = ""; public DateTime AssignedOn; }
    private sealed class Assignment { public int AssignmentId, UserId, VehicleId; public bool IsActive; public DateTime AssignedOn; }

    private sealed class VehicleLog
    {
        public int LogId, VehicleId, DriverId;
        public int? EnteredByUserId;
        public DateTime LogDate, RegisterStart, RegisterEnd;
        public decimal StartKm, EndKm;
        public string EnteredByUserName = "", RouteName = "", Remarks = "";
    }

    private sealed class Trip
    {
        public int TripId, VehicleId, DriverId;
        public int? CreatedByUserId;
        public string BiltyNo = "", TransporterName = "", StartLocation = "", EndLocation = "", Status = "", CreatedByUserName = "";
        public DateTime StartDateTime;
        public DateTime? EndDateTime;
        public decimal StartOdometer;
    }

    private sealed class TripLog
    {
        public int LogId, TripId;
        public string ActionType = "", CurrentLocation = "", Remark = "", UserName = "";
        public DateTime EntryDateTime;
        public decimal DieselQty, DieselAmount, Expenses, OdometerReading;
        public bool IsDeleted;
    }
}
