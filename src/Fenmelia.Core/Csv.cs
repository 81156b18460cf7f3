/*
 * Reads and writes comma-separated text in which fields may be double-quoted and a doubled quote
 * stands for one quote. It also reads text resources embedded in the assembly.
 */
using System.Text;

namespace Fenmelia.Core;

/// <summary>Comma-separated values with quoted fields.</summary>
public static class Csv
{
    /// <summary>
    /// Scans one character at a time with a quoted flag, so commas and newlines inside quotes stay
    /// in the field. For example, a,"b,""c""" followed by a newline gives the row ["a", "b,\"c\""].
    /// </summary>
    public static List<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n')
            {
                // A CR before the newline is removed, so CRLF and LF line endings give the same
                // fields.
                row.Add(field.ToString().TrimEnd('\r'));
                field.Clear();
                rows.Add([.. row]);
                row.Clear();
            }
            else field.Append(c);
        }
        // A last line without a trailing newline is still added. Text that ends in a newline adds
        // no empty row, and empty text returns no rows.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add([.. row]); }
        return rows;
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, quote, CR or LF, doubling any quotes inside
    /// it. This matches what Parse reads back.
    /// </summary>
    public static string Line(IEnumerable<string> fields) =>
        string.Join(",", fields.Select(f => f.IndexOfAny([',', '"', '\n', '\r']) < 0 ? f : "\"" + f.Replace("\"", "\"\"") + "\""));

    internal static string Embedded(string name)
    {
        // The resource is looked up by a fixed name prefix followed by the given name.
        using var stream = typeof(Csv).Assembly.GetManifestResourceStream("Fenmelia.Core.Data." + name)!;
        return new StreamReader(stream).ReadToEnd();
    }
}
