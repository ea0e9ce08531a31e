/*
 * Builds the one-line totals summary shown under each trip in the open-trip list.
 */
namespace VEHICLELOGAPP;

public sealed class TripTotalsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not Trip trip)
            return "";
        // A missing driver leaves the first segment empty; amounts use the n2 format in the
        // thread's current culture, so 1234.5 shows as 1,234.50 under en-US.
        return $"{trip.Driver?.Name} | {trip.StartLocation} | Diesel {trip.TotalDieselQty:n2} / {trip.TotalDieselAmount:n2} | Expense {trip.TotalExpenses:n2} | KM {trip.TotalKmRunning:n2}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
