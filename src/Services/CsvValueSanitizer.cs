/*
 * Turns values into CSV fields and rows, prefixing formula-like values and quoting values that
 * need it.
 */
namespace ADTermPro.Services;

public static class CsvValueSanitizer
{
    /// <summary>
    /// Spreadsheet programs can read a cell that starts with one of these characters as a formula.
    /// </summary>
    private static readonly char[] FormulaTriggerCharacters = ['=', '+', '-', '@', '\t'];

    /// <summary>
    /// Null becomes an empty field. For example, "=SUM(A1,B1)" is first prefixed to "'=SUM(A1,B1)".
    /// It then contains a comma, so it is wrapped as "\"'=SUM(A1,B1)\"" with any inner quotes
    /// doubled.
    /// </summary>
    public static string Escape(string? value)
    {
        var normalized = value ?? string.Empty;
        normalized = NeutralizeFormulaValue(normalized);
        if (normalized.Contains(',')
            || normalized.Contains('"')
            || normalized.Contains('\n')
            || normalized.Contains('\r'))
        {
            return $"\"{normalized.Replace("\"", "\"\"")}\"";
        }

        return normalized;
    }

    public static string JoinRow(params string[] values)
    {
        return string.Join(",", values.Select(Escape));
    }

    /// <summary>
    /// An apostrophe at the start makes spreadsheet programs show the value as text. Empty strings
    /// are returned unchanged.
    /// </summary>
    private static string NeutralizeFormulaValue(string value)
    {
        if (value.Length == 0 || !FormulaTriggerCharacters.Contains(value[0]))
        {
            return value;
        }

        return $"'{value}";
    }
}
