/*
 * Builds the daily activity log as an .xlsx workbook: a bold label/value profile block, one blank
 * row, a grey bold header from Columns, then one row per logged record. Rows turns records into
 * the string arrays shared with the Sheet and the CSV; Write reuses those strings for Sprint
 * through Aktivitas, but writes No as a number, Tanggal as a real date, and Bukti Log as a
 * hyperlink built by the caller's link function.
 */
using ClosedXML.Excel;

namespace Fenmelia.Core;

/// <summary>The Excel file "Log Aktivitas Harian": the profile header, then one row per logged activity.</summary>
public static class ExcelLog
{
    /// <summary>
    /// Index order matters: Rows fills its arrays in this order, and other code replaces index 7
    /// (Bukti Log) in place.
    /// </summary>
    public static readonly string[] Columns = ["No", "Tanggal", "Sprint", "Inisiatif", "EPIC", "Task", "Aktivitas", "Bukti Log"];

    /// <summary>The table's rows, by date: the same values the Sheet and the CSV get.</summary>
    public static List<string[]> Rows(IEnumerable<ActivityRecord> logged, ReportPeriod sprintStart) =>
        logged.Select((r, i) => new[]
        {
            (i + 1).ToString(), r.ActivityDate?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "", r.ActivityDate is { } d ? LogSprint.Label(d, sprintStart) : "",
            r.Task?.Initiative ?? "", r.Task?.Epic ?? "", r.Task?.Task ?? "", r.DisplayTitle, r.CurrentFilename
        }).ToList();

    public static void Write(string path, AppSettings s, ReportPeriod period, List<ActivityRecord> logged, Func<ActivityRecord, string> link)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add("Log Aktivitas");
        (string, string)[] header =
        [
            ("Nama Platform", s.ProfilePlatform), ("Squad", s.ProfileSquad), ("Nama Tenaga Ahli", s.ProfileName),
            ("Rumpun", s.ProfileRumpun), ("Level", s.ProfileLevel), ("Kategori", s.ProfileCategory), ("Bulan", period.Title)
        ];
        for (int i = 0; i < header.Length; i++)
        {
            sheet.Cell(i + 1, 1).Value = header[i].Item1;
            sheet.Cell(i + 1, 1).Style.Font.Bold = true;
            sheet.Cell(i + 1, 2).Value = header[i].Item2;
        }
        // Seven profile lines fill rows 1–7, so top is 9, leaving row 8 blank; the first record
        // lands on row 10.
        int top = header.Length + 2;
        for (int c = 0; c < Columns.Length; c++) sheet.Cell(top, c + 1).Value = Columns[c];
        sheet.Range(top, 1, top, Columns.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
        var rows = Rows(logged, s.SprintStart);
        for (int i = 0; i < rows.Count; i++)
        {
            int row = top + 1 + i;
            sheet.Cell(row, 1).Value = i + 1;
            // Every logged record needs a date here: a null ActivityDate throws on .Value, while
            // Rows would have written "".
            sheet.Cell(row, 2).Value = logged[i].ActivityDate!.Value;
            // Excel's format code, where lowercase mm means month in a date pattern, unlike .NET's
            // MM used in Rows.
            sheet.Cell(row, 2).Style.DateFormat.Format = "dd/mm/yyyy";
            // Columns C–G (indexes 2–6) take the strings; A and B were written above as typed
            // values.
            for (int c = 2; c < 7; c++) sheet.Cell(row, c + 1).Value = rows[i][c];
            var evidence = sheet.Cell(row, 8);
            evidence.Value = rows[i][7];
            // The link must be an absolute URI, or new Uri throws and the workbook is never saved.
            evidence.SetHyperlink(new XLHyperlink(new Uri(link(logged[i]))));
        }
        sheet.Columns().AdjustToContents();
        book.SaveAs(path);
    }
}
