using System.Text.RegularExpressions;

namespace Fenmelia.Core;

/// <summary>The master task list: built in, or read from the master Google Sheet.</summary>
public sealed class TaskCatalog
{
    public List<PlanTask> Tasks { get; set; } = [];
    public string? SheetId { get; set; }
    public string? SheetName { get; set; }
    /// <summary>Where the tasks came from; null = built in.</summary>
    public string? Source { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public static TaskCatalog BuiltIn() => new() { Tasks = Read(Csv.Parse(Csv.Embedded("MasterTasks.csv")), false) };

    /// <summary>The id in a Sheet link ("/spreadsheets/d/ID").</summary>
    public static string? SheetIdFrom(string link) =>
        Regex.Match(link, @"/spreadsheets/d/([A-Za-z0-9_-]+)") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>Tasks from rows under the header "Task", "Inititative Names", "Epic" (and "Status" where one exists).</summary>
    public static List<PlanTask> Read(List<string[]> rows, bool includeDraft)
    {
        int head = rows.FindIndex(r => Column(r, "Task") >= 0);
        if (head < 0) throw new InvalidDataException("Kolom “Task” tidak ditemukan di sheet.");
        var h = rows[head];
        int task = Column(h, "Task"), initiative = Column(h, "Inititative Names"), epic = Column(h, "Epic"), status = Column(h, "Status");
        string Cell(string[] r, int i) => i >= 0 && i < r.Length ? r[i].Trim() : "";
        return rows.Skip(head + 1)
            .Where(r => Cell(r, task).Length > 0 && (includeDraft || !Cell(r, status).Equals("Draft", StringComparison.OrdinalIgnoreCase)))
            .Select(r => new PlanTask(Cell(r, task), Cell(r, initiative), Cell(r, epic))).ToList();
    }

    private static int Column(string[] row, string name) =>
        Array.FindIndex(row, c => c.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
}
