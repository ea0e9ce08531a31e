/*
 * Holds one immutable row of a trip fuel report: a date, vehicle, bilty and transporter, three
 * totals, and ready-made display text. Every public path ends in the private constructor. The
 * public constructor leaves Title and Subtitle empty, while the Full and VehicleOnly factories
 * fill them. All three share BuildTotalSummary, which picks which totals to show from an
 * amountView string.
 */
namespace VEHICLELOGAPP;

public sealed class TripFuelReportRow
{
    /// <summary>
    /// Only assigns values, so any formatting must already be done by the caller.
    /// </summary>
    private TripFuelReportRow(
        DateTime entryDate,
        string vehicleNo,
        string biltyNo,
        string transporterName,
        decimal totalQty,
        decimal totalFuelAmount,
        decimal totalExpenses,
        string title,
        string subtitle,
        string totalSummary)
    {
        EntryDate = entryDate;
        VehicleNo = vehicleNo;
        BiltyNo = biltyNo;
        TransporterName = transporterName;
        TotalQty = totalQty;
        TotalFuelAmount = totalFuelAmount;
        TotalExpenses = totalExpenses;
        Title = title;
        Subtitle = subtitle;
        TotalSummary = totalSummary;
    }

    /// <summary>
    /// Title and Subtitle stay empty, and the summary is always built as if amountView were "Both".
    /// </summary>
    public TripFuelReportRow(
        DateTime entryDate,
        string vehicleNo,
        string biltyNo,
        string transporterName,
        decimal totalQty,
        decimal totalFuelAmount,
        decimal totalExpenses)
        : this(entryDate, vehicleNo, biltyNo, transporterName, totalQty, totalFuelAmount, totalExpenses, "", "", BuildTotalSummary(totalQty, totalFuelAmount, totalExpenses, "Both"))
    {
    }

    public DateTime EntryDate { get; }
    public string VehicleNo { get; }
    public string BiltyNo { get; }
    public string TransporterName { get; }
    public decimal TotalQty { get; }
    public decimal TotalFuelAmount { get; }
    public decimal TotalExpenses { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string TotalSummary { get; }

    /// <summary>
    /// Title joins the date in dd-MMM-yyyy form with the vehicle number. The subtitle shows "N/A"
    /// when the transporter is null, empty or whitespace, but biltyNo is inserted as given.
    /// </summary>
    public static TripFuelReportRow Full(
        DateTime entryDate,
        string vehicleNo,
        string biltyNo,
        string transporterName,
        decimal totalQty,
        decimal totalFuelAmount,
        decimal totalExpenses,
        string amountView)
    {
        return new TripFuelReportRow(
            entryDate,
            vehicleNo,
            biltyNo,
            transporterName,
            totalQty,
            totalFuelAmount,
            totalExpenses,
            $"{entryDate:dd-MMM-yyyy} | {vehicleNo}",
            "Bilty " + biltyNo + " | Transporter " + (string.IsNullOrWhiteSpace(transporterName) ? "N/A" : transporterName),
            BuildTotalSummary(totalQty, totalFuelAmount, totalExpenses, amountView));
    }

    /// <summary>
    /// Bilty and transporter are blanked because this row stands for a whole vehicle-day rather
    /// than one trip.
    /// </summary>
    public static TripFuelReportRow VehicleOnly(
        DateTime entryDate,
        string vehicleNo,
        decimal totalQty,
        decimal totalFuelAmount,
        decimal totalExpenses,
        string amountView)
    {
        return new TripFuelReportRow(
            entryDate,
            vehicleNo,
            "",
            "",
            totalQty,
            totalFuelAmount,
            totalExpenses,
            $"{entryDate:dd-MMM-yyyy} | {vehicleNo}",
            "Vehicle daily total",
            BuildTotalSummary(totalQty, totalFuelAmount, totalExpenses, amountView));
    }

    /// <summary>
    /// amountView is compared case-insensitively and must not be null, since Equals is called on
    /// it. "Both" passes both checks and gives three parts, "Fuel" gives two and "Expense" gives
    /// one. Any other value gives an empty string.
    /// </summary>
    private static string BuildTotalSummary(decimal totalQty, decimal totalFuelAmount, decimal totalExpenses, string amountView)
    {
        var parts = new List<string>();

        if (amountView.Equals("Fuel", StringComparison.OrdinalIgnoreCase) ||
            amountView.Equals("Both", StringComparison.OrdinalIgnoreCase))
        {
            // The n2 format uses the current culture, so under a culture with comma grouping
            // 1234.5 becomes "1,234.50".
            parts.Add($"Fuel Qty {totalQty:n2}");
            parts.Add($"Fuel Amount {totalFuelAmount:n2}");
        }
        if (amountView.Equals("Expense", StringComparison.OrdinalIgnoreCase) ||
            amountView.Equals("Both", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add($"Expenses {totalExpenses:n2}");
        }

        return string.Join(" | ", parts);
    }
}
