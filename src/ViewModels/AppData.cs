/*
 * Holds the app-wide observable collections that views, such as the trip history list, bind to
 * directly. The properties have no setters, so contents are swapped with Replace rather than by
 * assigning a new collection, which keeps every existing binding attached; ClearAll empties every
 * collection.
 */
using System.Collections.ObjectModel;

namespace VEHICLELOGAPP.ViewModels;

public static class AppData
{
    public static ObservableCollection<AppUser> Users { get; } = [];
    public static ObservableCollection<Company> Companies { get; } = [];
    public static ObservableCollection<Branch> Branches { get; } = [];
    public static ObservableCollection<Department> Departments { get; } = [];
    public static ObservableCollection<Vehicle> Vehicles { get; } = [];
    public static ObservableCollection<Driver> Drivers { get; } = [];
    public static ObservableCollection<VehicleDriverMapping> Mappings { get; } = [];
    public static ObservableCollection<UserVehicleAssignment> UserVehicleAssignments { get; } = [];
    public static ObservableCollection<VehicleLogEntry> Logs { get; } = [];
    public static ObservableCollection<Trip> Trips { get; } = [];
    public static ObservableCollection<TripLog> TripLogs { get; } = [];
    public static ObservableCollection<UserActivityLog> UserActivityLogs { get; } = [];

    public static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        // Copies items first, so a query over the same collection, such as Trips.Where(...), still
        // yields its items after Clear empties it; Clear raises one Reset, then each Add its own
        // event.
        var list = items.ToList();
        collection.Clear();
        foreach (var item in list)
        {
            collection.Add(item);
        }
    }

    public static void ClearAll()
    {
        Users.Clear();
        Companies.Clear();
        Branches.Clear();
        Departments.Clear();
        Vehicles.Clear();
        Drivers.Clear();
        Mappings.Clear();
        UserVehicleAssignments.Clear();
        Logs.Clear();
        Trips.Clear();
        TripLogs.Clear();
        UserActivityLogs.Clear();
    }
}
