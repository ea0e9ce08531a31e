/*
 * Turns a bound Driver into a one-line status saying whether its ID proof and license images are
 * present; anything that is not a Driver, including null, reads as "Documents: No".
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace VEHICLELOGAPP;

public sealed class DriverDocumentsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Driver driver)
        {
            return "Documents: No";
        }

        // A whitespace-only string counts as absent, the same as null or empty.
        var id = string.IsNullOrWhiteSpace(driver.IdProofImageBase64) ? "No ID" : "ID";
        var license = string.IsNullOrWhiteSpace(driver.LicenseImageBase64) ? "No license image" : "License image";
        return $"Documents: {id}, {license}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
