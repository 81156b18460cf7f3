/*
 * Holds the user's profile and preferences, which are serialised to JSON. SprintStart and IsSetUp
 * are marked JsonIgnore, so they are computed from the stored fields on every read.
 */
using System.Text.Json.Serialization;

namespace Fenmelia.Core;

/// <summary>The user's settings, saved as JSON in the data folder.</summary>
public sealed class AppSettings
{
    public static readonly string[] Tribes = ["Guru", "Sekolah", "Pemda"];
    public static readonly string[] Levels = ["Junior", "Middle", "Senior", "Expert"];

    public string ProfileName { get; set; } = "";
    public List<string> ProfileTribes { get; set; } = [];
    public string ProfileSquad { get; set; } = "";
    public string ProfileRumpun { get; set; } = "";
    public string ProfileLevel { get; set; } = "";
    public string ProfilePlatform { get; set; } = "";
    public string ProfileCategory { get; set; } = "";
    public string? MasterDirectory { get; set; }
    public int DailyTarget { get; set; } = 1;
    /// <summary>
    /// Defaults to January of the year in which the settings object is created, as a key such as
    /// "2026-01".
    /// </summary>
    public string SprintStartKey { get; set; } = $"{DateTime.Today.Year}-01";
    /// <summary>
    /// A key that FromKey cannot parse falls back to January of the current year.
    /// </summary>
    [JsonIgnore] public ReportPeriod SprintStart => ReportPeriod.FromKey(SprintStartKey) ?? new(DateTime.Today.Year, 1);
    public EvidenceLinkMode EvidenceLinkMode { get; set; }
    public NameStyle NameStyle { get; set; }
    public bool MasterSheetGranted { get; set; }
    public string MasterSheetLink { get; set; } = "";

    /// <summary>
    /// Setup counts as complete only with a non-blank name, at least one tribe and a chosen master
    /// directory.
    /// </summary>
    [JsonIgnore] public bool IsSetUp => ProfileName.Trim().Length > 0 && ProfileTribes.Count > 0 && MasterDirectory != null;

    /// <summary>Copies a person's fields from the expert list into the profile.</summary>
    public void Apply(TaPerson p) =>
        (ProfileName, ProfileRumpun, ProfileLevel, ProfileSquad, ProfileCategory, ProfilePlatform) =
        (p.Name, p.Rumpun, p.Level, p.Squad, p.Category, p.Platform);
}
