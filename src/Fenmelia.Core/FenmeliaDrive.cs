using System.Text.RegularExpressions;

namespace Fenmelia.Core;

/// <summary>A month's report on the FENMELIA Drive, reached through Google Drive for desktop.</summary>
public sealed class DriveLinks
{
    public string? FolderLink { get; set; }
    public string? SheetLink { get; set; }
    /// <summary>The local folder Drive for desktop syncs to the Drive folder.</summary>
    public string? LocalFolder { get; set; }
}

public static class FenmeliaDrive
{
    /// <summary>The month folder's name on the FENMELIA Drive ("Oktober 2026").</summary>
    public static string MonthFolderName(ReportPeriod p) => p.Title;

    /// <summary>The id in a Drive folder link ("/drive/folders/ID"), else null.</summary>
    public static string? FolderIdFrom(string link) =>
        Regex.Match(link, @"drive\.google\.com/drive/(?:u/\d+/)?folders/([A-Za-z0-9_-]+)") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>The name the FENMELIA bot gives a screenshot: "10-01 10-01_Nama Aktivitas" (no extension).</summary>
    public static string BotName(ActivityRecord r) =>
        $"{r.ActivityDate:MM-dd} {Path.GetFileNameWithoutExtension(r.CurrentFilename)}";

    /// <summary>The CSV the Apps Script of the Sheet with this id reads.</summary>
    public static string CsvName(string? sheetId) => $"fenmelia-log-{sheetId ?? "tanpa-sheet"}.csv";

    /// <summary>Copies the logged screenshots under their bot-style names and writes the log CSV.</summary>
    public static void Write(string folder, string? sheetId, List<ActivityRecord> logged, ReportPeriod sprintStart)
    {
        foreach (var r in logged)
        {
            string copy = Path.Combine(folder, BotName(r));
            if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(r.CurrentFilePath).Length)
                File.Copy(r.CurrentFilePath, copy, true);
        }
        var rows = ExcelLog.Rows(logged, sprintStart);
        for (int i = 0; i < rows.Count; i++) rows[i][7] = BotName(logged[i]);
        File.WriteAllLines(Path.Combine(folder, CsvName(sheetId)), rows.Prepend(ExcelLog.Columns).Select(Csv.Line));
    }

    /// <summary>The Apps Script the user pastes into the report Sheet (Ekstensi › Apps Script).</summary>
    public const string AppsScript = """
        // Fenmelia Report Assistant: menyalin log dari CSV di folder Google Drive ke Sheet ini.
        // Tempel di Ekstensi > Apps Script, simpan, lalu jalankan pasangPemicu satu kali.
        function onOpen() {
          SpreadsheetApp.getUi().createMenu('FENMELIA').addItem('Perbarui dari Log', 'perbaruiLog').addToUi();
        }

        function pasangPemicu() {
          ScriptApp.newTrigger('perbaruiLog').timeBased().everyMinutes(15).create();
        }

        function perbaruiLog() {
          var ss = SpreadsheetApp.getActiveSpreadsheet();
          var files = DriveApp.getFilesByName('fenmelia-log-' + ss.getId() + '.csv');
          if (!files.hasNext()) return;
          var csv = files.next();
          var folder = csv.getParents().next();
          var rows = Utilities.parseCsv(csv.getBlob().getDataAsString('UTF-8'));
          rows.slice(1).forEach(function (row) {
            var evidence = folder.getFilesByName(row[7]);
            if (evidence.hasNext())
              row[7] = '=HYPERLINK("' + evidence.next().getUrl() + '","' + row[7].replace(/"/g, '""') + '")';
          });
          var sheet = ss.getSheets()[0];
          sheet.getRange(1, 1, Math.max(sheet.getLastRow(), 1), rows[0].length).clearContent();
          sheet.getRange(1, 1, rows.length, rows[0].length).setValues(rows);
        }
        """;
}
