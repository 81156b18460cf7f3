using System.Text.RegularExpressions;

namespace Fenmelia.Core;

/// <summary>An entry of the Kamus Rekomendasi (embedded Data/Kamus.tsv).</summary>
public sealed record KamusEntry(string Tribe, string[] Keywords, string DictionaryForm, string ActiveForm)
{
    public string Title(NameStyle style) => style == NameStyle.Dictionary ? DictionaryForm : ActiveForm;
}

/// <summary>The words of a renamed screenshot's text and the title the user gave it.</summary>
public sealed record LearnedPattern(List<string> Words, string Title);

public sealed class LearnedPatterns
{
    public List<LearnedPattern> Patterns { get; set; } = [];
}

/// <summary>Activity names from a screenshot's text: learned titles, meeting titles, the Kamus.</summary>
public static class Recommender
{
    private static readonly Regex Meeting = new(@"^(.+?)\s*[-–—|]\s*(Google Meet|Microsoft Teams|Zoom( Meeting| Workplace)?|Meet)\s*$",
        RegexOptions.IgnoreCase);

    public static readonly List<KamusEntry> Kamus = Csv.Embedded("Kamus.tsv").Split('\n').Skip(1)
        .Select(l => l.TrimEnd('\r').Split('\t')).Where(c => c.Length >= 4)
        .Select(c => new KamusEntry(c[0], c[1].Split(',').Select(TextNormalizer.Fold).ToArray(), c[2], c[3])).ToList();

    /// <summary>Titles of meeting windows in the text ("Rapat Koordinasi GTK - Google Meet"), without the app's name.</summary>
    public static IEnumerable<string> MeetingTitles(string text) =>
        text.Split('\n').Select(l => Meeting.Match(l.Trim())).Where(m => m.Success).Select(m => m.Groups[1].Value.Trim());

    /// <summary>Kamus entries of the tribes whose keywords occur in the text, best first; LowConfidence when one keyword matched.</summary>
    public static IEnumerable<ActivityRecommendation> FromKamus(string text, IEnumerable<string> tribes, NameStyle style)
    {
        var words = TextNormalizer.Words(text).ToHashSet();
        return Kamus.Where(e => tribes.Contains(e.Tribe))
            .Select(e => (e, hits: e.Keywords.Count(words.Contains)))
            .Where(x => x.hits > 0).OrderByDescending(x => x.hits)
            .Select(x => new ActivityRecommendation(x.e.Title(style), RecommendationSource.Dictionary, x.hits == 1));
    }

    /// <summary>Learned titles whose words overlap the text's by half or more (Jaccard).</summary>
    public static IEnumerable<ActivityRecommendation> FromLearned(string text, LearnedPatterns learned)
    {
        var words = TextNormalizer.Words(text).ToHashSet();
        return learned.Patterns
            .Select(p => (p.Title, score: Similarity(words, p.Words)))
            .Where(x => x.score >= 0.5).OrderByDescending(x => x.score)
            .Select(x => new ActivityRecommendation(x.Title, RecommendationSource.Previous));
    }

    private static double Similarity(HashSet<string> a, List<string> b)
    {
        if (a.Count == 0 || b.Count == 0) return 0;
        int shared = b.Distinct().Count(a.Contains);
        return (double)shared / (a.Count + b.Distinct().Count() - shared);
    }
}
