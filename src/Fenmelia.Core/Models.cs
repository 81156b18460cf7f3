/*
 * Core value types and helpers: the reporting month with its "yyyy-MM" key, Indonesian month and
 * day names, accent-free text folding, and sprint numbering. ActivityRecord derives a screenshot's
 * status, date and title from its file name.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Fenmelia.Core;

/// <summary>A reporting month.</summary>
public sealed record ReportPeriod(int Year, int Month)
{
    /// <summary>
    /// For example, (2026, 10) gives "2026-10". This is the dictionary key for per-month state, and
    /// FromKey parses it back.
    /// </summary>
    public string Key => $"{Year:D4}-{Month:D2}";
    /// <summary>
    /// For example, "Oktober 2026". Month must be 1 to 12, or the array index fails.
    /// </summary>
    public string Title => $"{MonthFolders.MonthNames[Month - 1]} {Year}";
    public static ReportPeriod Containing(DateTime day) => new(day.Year, day.Month);

    /// <summary>
    /// Only exact seven-character "yyyy-MM" keys with a month from 1 to 12 are accepted. For
    /// example, "2026-13" and "2026-1" give null.
    /// </summary>
    public static ReportPeriod? FromKey(string? key) =>
        key is { Length: 7 } && key[4] == '-' && int.TryParse(key[..4], out int y) &&
        int.TryParse(key[5..], out int m) && m is >= 1 and <= 12 ? new(y, m) : null;
}

/// <summary>Month folders under the master folder: "10.Oktober".</summary>
public static class MonthFolders
{
    public static readonly string[] MonthNames =
        ["Januari", "Februari", "Maret", "April", "Mei", "Juni", "Juli", "Agustus", "September", "Oktober", "November", "Desember"];

    /// <summary>
    /// For example, FolderName(9) gives "09.September".
    /// </summary>
    public static string FolderName(int month) => $"{month:D2}.{MonthNames[month - 1]}";

    /// <summary>The month a folder named like "09.September" stands for, else null.</summary>
    public static int? MonthOf(string folderName) =>
        Regex.Match(folderName, @"^(\d{1,2})\.") is { Success: true } m && int.Parse(m.Groups[1].Value) is >= 1 and <= 12 and var n
            ? n : null;
}

public static class Formats
{
    /// <summary>
    /// The order follows DayOfWeek, where Sunday is 0.
    /// </summary>
    private static readonly string[] Days = ["Minggu", "Senin", "Selasa", "Rabu", "Kamis", "Jumat", "Sabtu"];

    /// <summary>"Kamis, 1 Oktober 2026".</summary>
    public static string LongDate(DateTime d) => $"{Days[(int)d.DayOfWeek]}, {d.Day} {MonthFolders.MonthNames[d.Month - 1]} {d.Year}";
}

public static class TextNormalizer
{
    /// <summary>Lower case, no diacritics, single spaces.</summary>
    public static string Fold(string text)
    {
        var sb = new StringBuilder(text.Length);
        // FormD splits accented letters into a base letter and a combining mark, and the mark is
        // dropped. For example, "É" becomes "e".
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>The folded words of a text (letters and digits), three characters or more.</summary>
    public static List<string> Words(string text) =>
        Regex.Split(Fold(text), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3).ToList();
}

public static class LogSprint
{
    /// <summary>Days 1–15 are the odd sprint, 16–end the even one, counted from the first half of <paramref name="sprintStart"/>.</summary>
    public static string Label(DateTime day, ReportPeriod sprintStart)
    {
        // For example, with a start of 2026-01 and a day of 2026-03-20, months is 2, giving 2*2+2
        // = Sprint 6. Days before the start give zero or negative numbers.
        int months = (day.Year - sprintStart.Year) * 12 + day.Month - sprintStart.Month;
        return $"Sprint {months * 2 + (day.Day <= 15 ? 1 : 2)}";
    }
}

public enum RenameStatus { NeedsRename, Renamed }
public enum EvidenceLinkMode { GoogleDrive, LocalFile }
public enum NameStyle { ActiveVerb, Dictionary }
public enum RecommendationSource { Previous, MeetingTitle, Dictionary }

public sealed record PlanTask(string Task, string Initiative, string Epic);
public sealed record TaPerson(string Name, string Rumpun, string Level, string Squad, string Category, string Platform);
public sealed record GoogleTarget(string FolderId, string FolderName, string SheetId, string SheetName);
public sealed record ActivityRecommendation(string Title, RecommendationSource Source, bool LowConfidence = false);
public sealed record RenameDraft(string Title, DateTime? Date, ActivityRecommendation? Chosen);
public sealed record RecommendationSet(List<ActivityRecommendation> Candidates);
public sealed record ImportResult(string Message);
public sealed record RankedTask(PlanTask Item, int Starred);
public sealed record Completion(int Collected, int Logged, int Total);
public sealed record DayTargets(int Met, int Total, int Target);

public interface ITextRecognizer
{
    Task<string?> RecognizeAsync(string imagePath);
}

/// <summary>One screenshot file in a month folder, with the state the app keeps for it.</summary>
public sealed class ActivityRecord
{
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".heic"];
    private static readonly Regex Formatted = new(@"^(\d{2})-(\d{2})_(.+)$");
    /// <summary>
    /// Matches a year starting with 20, then month and day with optional separators, not next to
    /// other digits. For example, "IMG_20261001_x" gives 2026, 10, 01.
    /// </summary>
    private static readonly Regex Stamp = new(@"(?<!\d)(20\d{2})[-_.]?(\d{2})[-_.]?(\d{2})(?!\d)");

    /// <summary>
    /// Each construction makes a new id, which a deserialised value replaces.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string PeriodKey { get; set; } = "";
    public string CurrentFilePath { get; set; } = "";
    [JsonIgnore] public string CurrentFilename => Path.GetFileName(CurrentFilePath);
    public string ContentHash { get; set; } = "";
    public DateTime? ActivityDate { get; set; }
    public bool DateNeedsConfirmation { get; set; }
    public string DisplayTitle { get; set; } = "";
    public RenameStatus RenameStatus { get; set; }
    public string? OcrText { get; set; }
    public PlanTask? Task { get; set; }
    public DateTime? LoggedAt { get; set; }
    [JsonIgnore] public bool IsLocallyLogged => LoggedAt != null;
    /// <summary>Drive file id of the uploaded copy and the folder it went to.</summary>
    public string? GoogleFileId { get; set; }
    public string? GoogleFolderId { get; set; }

    /// <summary>Reads status, date and title from the file name (year from the period).</summary>
    public void ReadName(int year, DateTime lastWrite)
    {
        string stem = Path.GetFileNameWithoutExtension(CurrentFilename);
        var m = Formatted.Match(stem);
        // A name like "10-01_Rapat" with year 2026 gives Renamed, 1 October 2026, confirmed, and
        // the title "Rapat". An impossible date such as "02-30_x" falls through to NeedsRename.
        if (m.Success && TryDate(year, m.Groups[1].Value, m.Groups[2].Value) is { } day)
        {
            (RenameStatus, ActivityDate, DateNeedsConfirmation, DisplayTitle) = (RenameStatus.Renamed, day, false, m.Groups[3].Value.Trim());
            return;
        }
        (RenameStatus, DisplayTitle) = (RenameStatus.NeedsRename, stem);
        (ActivityDate, DateNeedsConfirmation) = DateFromName(stem) is { } stamped ? (stamped, false) : (lastWrite.Date, true);
    }

    /// <summary>A timestamp in a raw file name ("Screenshot 2026-10-01 at …", "IMG_20261001_…").</summary>
    public static DateTime? DateFromName(string name) =>
        Stamp.Match(name) is { Success: true } s ? TryDate(int.Parse(s.Groups[1].Value), s.Groups[2].Value, s.Groups[3].Value) : null;

    /// <summary>
    /// The exact parse rejects impossible dates, such as 30 February, and returns null.
    /// </summary>
    private static DateTime? TryDate(int year, string month, string day) =>
        DateTime.TryParseExact($"{year:D4}-{month}-{day}", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}
