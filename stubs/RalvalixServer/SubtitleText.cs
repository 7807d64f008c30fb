// Stands in for the Ralvalix API: the few subtitle edits its download links ask for, on srt cues.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalvalixServer;

public sealed class Cue
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public List<string> Lines { get; set; } = new List<string>();
}

public static class SubtitleText
{
    const string Time = @"(\d+):(\d+):(\d+)[,.](\d+)";
    static readonly string[] Swears = { "damn", "hell", "crap", "bloody" };

    static TimeSpan At(Match m, int g) => new TimeSpan(0, int.Parse(m.Groups[g].Value), int.Parse(m.Groups[g + 1].Value),
        int.Parse(m.Groups[g + 2].Value), int.Parse(m.Groups[g + 3].Value));

    public static List<Cue> Parse(string srt)
    {
        var cues = new List<Cue>();
        foreach (var block in Regex.Split(srt.Replace("\r", ""), @"\n\s*\n"))
        {
            var lines = block.Split('\n').ToList();
            int t = lines.FindIndex(l => l.Contains("-->"));
            var m = t < 0 ? null : Regex.Match(lines[t], Time + @"\s*-->\s*" + Time);
            if (m != null && m.Success)
                cues.Add(new Cue { Start = At(m, 1), End = At(m, 5), Lines = lines.Skip(t + 1).Where(l => l.Trim().Length > 0).ToList() });
        }
        return cues;
    }

    public static string Write(IEnumerable<Cue> cues)
    {
        var sb = new StringBuilder();
        int i = 0;
        foreach (var c in cues)
            sb.Append(++i).Append('\n').Append(Stamp(c.Start)).Append(" --> ").Append(Stamp(c.End)).Append('\n')
              .Append(string.Join("\n", c.Lines)).Append("\n\n");
        return sb.ToString();
    }

    static string Stamp(TimeSpan t) => ((int)t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss\,fff", CultureInfo.InvariantCulture);

    /// <summary>MicroDVD «{start}{end}text|text» at 25 frames a second into srt.</summary>
    public static string MicroDvdToSrt(string sub)
    {
        var cues = Regex.Matches(sub, @"^\{(\d+)\}\{(\d+)\}(.*)$", RegexOptions.Multiline).Select(m => new Cue
        {
            Start = TimeSpan.FromSeconds(int.Parse(m.Groups[1].Value) / 25.0),
            End = TimeSpan.FromSeconds(int.Parse(m.Groups[2].Value) / 25.0),
            Lines = m.Groups[3].Value.TrimEnd('\r').Split('|').ToList(),
        });
        return Write(cues);
    }

    /// <summary>
    /// plain drops tags, maxLines keeps the first lines of each cue, minDuration stretches short
    /// cues, stripSdh drops [..] and (..) and SPEAKER: labels, clean masks swear words, dual adds
    /// the same cue of the second language.
    /// </summary>
    public static List<Cue> Apply(List<Cue> cues, bool plain, int maxLines, double minDuration,
        bool stripSdh, bool clean, List<Cue> dual)
    {
        var result = new List<Cue>();
        for (int i = 0; i < cues.Count; i++)
        {
            var c = cues[i];
            IEnumerable<string> lines = c.Lines;
            if (plain)
                lines = lines.Select(l => Regex.Replace(l, @"<[^>]*>|\{[^}]*\}", ""));
            if (stripSdh)
                lines = lines.Select(l => Regex.Replace(Regex.Replace(l, @"\[[^\]]*\]|\([^)]*\)", ""), @"^\s*[A-Z][A-Z0-9 .'-]*:\s*", "").Trim())
                    .Where(l => l.Length > 0);
            if (clean)
                lines = lines.Select(l => Regex.Replace(l, @"\b(" + string.Join("|", Swears) + @")\b",
                    w => new string('*', w.Length), RegexOptions.IgnoreCase));
            if (maxLines > 0)
                lines = lines.Take(maxLines);
            var kept = lines.ToList();
            if (kept.Count == 0)
                continue;
            if (dual != null && i < dual.Count)
                kept.AddRange(dual[i].Lines);
            var end = c.End - c.Start < TimeSpan.FromSeconds(minDuration) ? c.Start + TimeSpan.FromSeconds(minDuration) : c.End;
            result.Add(new Cue { Start = c.Start, End = end, Lines = kept });
        }
        return result;
    }
}
