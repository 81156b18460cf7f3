/*
 * Loads the expert list for each new instance from an embedded CSV and answers lookups over it.
 * Loading skips the header row and any row with fewer than six cells or an empty first cell.
 * Squads and platform options are recomputed on every read as distinct values in list order. Name
 * lookup and suggestions both compare names after TextNormalizer.Fold.
 */
namespace Fenmelia.Core;

/// <summary>The list of experts ("Resume T.A"), from the embedded Data/TenagaAhli.csv.</summary>
public sealed class TaDirectory
{
    public List<TaPerson> People { get; } = Csv.Parse(Csv.Embedded("TenagaAhli.csv")).Skip(1)
        .Where(r => r.Length >= 6 && r[0].Trim().Length > 0)
        .Select(r => new TaPerson(r[0].Trim(), r[1].Trim(), r[2].Trim(), r[3].Trim(), r[4].Trim(), r[5].Trim())).ToList();

    public List<string> Squads => People.Select(p => p.Squad).Distinct().ToList();
    public List<string> PlatformOptions => People.Select(p => p.Platform).Distinct().ToList();
    public IEnumerable<TaPerson> PeopleIn(string squad) => People.Where(p => p.Squad == squad);

    public TaPerson? PersonNamed(string name) =>
        People.FirstOrDefault(p => TextNormalizer.Fold(p.Name) == TextNormalizer.Fold(name));

    /// <summary>People whose name words start with every typed word.</summary>
    public IEnumerable<TaPerson> Suggestions(string query, int max)
    {
        var typed = TextNormalizer.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return typed.Length == 0 ? [] : People.Where(p =>
        {
            var words = TextNormalizer.Fold(p.Name).Split(' ');
            // Every typed word must be the start of some word of the name, in any order. A query
            // of only spaces gives no suggestions.
            return typed.All(t => words.Any(w => w.StartsWith(t)));
        }).Take(max);
    }
}
