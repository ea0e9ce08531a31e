/*
 * Works out how long an open trip has been running and feeds that text to data bindings through
 * value converters. Describe is the single source of the running text: it returns an empty string
 * when the user lacks the view permission, the trip is not open, or no start time is set. The
 * visibility converter shows the label only when that text is non-blank, so the label's text and
 * visibility come from the same checks. A third converter flattens a trip log row into one line of
 * text.
 */
namespace VEHICLELOGAPP;

public static class TripRuntime
{
    public static bool CanView => AppSession.IsAdmin || AppSession.Can("TripRunningTimer");
    public static bool CanFilterByUser => AppSession.HasOperationalAdminAccess;
    /// <summary>
    /// Admins get every user, sub-admins get only non-admin users, and anyone else gets an empty
    /// sequence.
    /// </summary>
    public static IEnumerable<AppUser> VisibleFilterUsers() => AppSession.IsAdmin ? AppData.Users : AppSession.IsSubAdmin ? AppData.Users.Where(user => !user.IsAdmin) : Enumerable.Empty<AppUser>();
    public static double ElapsedRunningDays(Trip trip)
    {
        // A default StartDateTime is treated as unset and yields 0 rather than a span measured
        // from the year 1.
        if (!IsOpen(trip) || trip.StartDateTime == default) return 0;
        // A start time in the future is clamped to 0; a trip started 36 hours ago gives 1.5.
        return Math.Max(0, (DateTime.Now - trip.StartDateTime).TotalDays);
    }
    public static string Describe(Trip trip)
    {
        if (!CanView || !IsOpen(trip) || trip.StartDateTime == default) return "";
        var span = DateTime.Now - trip.StartDateTime;
        // Clamping keeps a future start from producing negative day, hour and minute parts.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Uses the span's component parts and drops seconds, so 1 day, 3 hours, 5 minutes and 40
        // seconds reads "Running 1 day(s), 3 hour(s), 5 minute(s)".
        return $"Running {span.Days} day(s), {span.Hours} hour(s), {span.Minutes} minute(s)";
    }
    /// <summary>
    /// The status comparison ignores case, so "OPEN" and "open" both count.
    /// </summary>
    public static bool IsOpen(Trip trip) => trip.Status.Equals("Open", StringComparison.OrdinalIgnoreCase);
}

public sealed class TripRunningDurationConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value is Trip trip ? TripRuntime.Describe(trip) : "";
    /// <summary>
    /// These converters are one-way and only feed display bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public sealed class TripRunningVisibleConverter : IValueConverter
{
    /// <summary>
    /// Returns a boxed bool for IsVisible, true only when Describe produced non-blank text.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value is Trip trip && !string.IsNullOrWhiteSpace(TripRuntime.Describe(trip));
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public sealed class TripLogDetailConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not TripLog log)
            return "";
        // The suffix is added only for deleted logs, e.g. "Location: X | Remark: Y | User: Z |
        // Replaced/Deleted".
        return $"Location: {log.CurrentLocation} | Remark: {log.Remark} | User: {log.UserName}{(log.IsDeleted ? " | Replaced/Deleted" : "")}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
