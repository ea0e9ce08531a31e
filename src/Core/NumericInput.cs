/*
 * Limits an Entry to digits plus, when allowDecimal is true, its first '.', by rewriting the text
 * after each change.
 */
namespace VEHICLELOGAPP;

public static class NumericInput
{
    public static void Attach(Entry entry, bool allowDecimal = true)
    {
        entry.Keyboard = Keyboard.Numeric;
        entry.TextChanged += (_, e) =>
        {
            var text = e.NewTextValue ?? "";
            var decimalIndex = allowDecimal ? text.IndexOf('.') : -1;
            // For example "1.2.3a" keeps only the '.' at index 1 and drops 'a', giving "1.23".
            var cleaned = new string(text.Where((c, index) => char.IsDigit(c) || index == decimalIndex).ToArray());
            if (cleaned != text)
                entry.Text = cleaned;
        };
    }
}
