// A plain stand-in of the ValneLio service: the text of a live relay reply. No model runs here;
// each reply is computed from the request in the shape the client's prompt asks for: an answer
// is the question as its short lead, "---", then what was said before it (with [[CODE]] and a
// fenced block when code is wanted or the question is about the screen, and "===TRANSLATION==="
// plus the same reply when a translation is asked for); profile notes list the attached files'
// lines and a mode read from them; the prepare calls answer the JSON their system prompt names
// (points, qa, jobs); other purposes echo the last line.
using System.Text.Json;

namespace ValneLio.Server;

static class LiveReplies
{
    public static string For(string purpose, string system, string userText) => purpose switch
    {
        "answer" or "answer_translated" => Answer(system, userText),
        "notes" => Notes(userText),
        "prepare" when system.Contains("{\"jobs\":") => Jobs(userText),
        "prepare" when system.Contains("{\"qa\":") => Qa(userText),
        "prepare" when system.Contains("{\"points\":") => Points(userText),
        _ => Lines(userText).LastOrDefault() ?? "",
    };

    private static string Answer(string system, string userText)
    {
        var lines = Lines(userText);
        var asked = lines.FirstOrDefault(l => l.StartsWith("They asked: ", StringComparison.Ordinal) || l.StartsWith("I asked: ", StringComparison.Ordinal));
        var question = asked is null ? lines.LastOrDefault() ?? "" : asked[(asked.IndexOf(':') + 2)..];
        // What was said before the question backs the lead up; without it the question stands alone.
        var said = userText.Split("\n\n").FirstOrDefault(b => b.StartsWith("What was said", StringComparison.Ordinal)) is { } block
            ? string.Join('\n', Lines(block).Skip(1))
            : question;
        // Code is wanted when the request says so, or when the question is about the screen.
        var wantsCode = userText.Contains("They want code", StringComparison.Ordinal)
            || question.Contains("screen", StringComparison.OrdinalIgnoreCase);
        var reply = wantsCode && system.Contains("[[CODE]]", StringComparison.Ordinal)
            ? $"[[CODE]]{question}\n---\n```\n// {question}\n```"
            : $"{question}\n---\n{said}";
        return system.Contains("===TRANSLATION===", StringComparison.Ordinal) ? $"{reply}\n===TRANSLATION===\n{reply}" : reply;
    }

    private static string Notes(string userText)
    {
        var lines = Files(userText).SelectMany(f => f.Lines).ToList();
        // Technical when the files name engineering, data, IT or science work, as the prompt asks.
        var mode = lines.Any(l => TechnicalWords.Any(w => l.Contains(w, StringComparison.OrdinalIgnoreCase))) ? "technical" : "business";
        return lines.Count == 0 ? $"MODE: {mode}" : $"Experience: {string.Join("; ", lines)}\nMODE: {mode}";
    }

    private static readonly string[] TechnicalWords =
        ["engineer", "developer", "software", "programm", "data", "technolog", "scien", "research", "devops"];

    private static string Points(string userText) => JsonSerializer.Serialize(new
    {
        points = Files(userText)
            .SelectMany(f => f.Lines.Select(line => new { header = string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(10)), detail = line, sources = new[] { f.Number } }))
            .Take(20).ToArray(),
    });

    private static string Qa(string userText)
    {
        var lines = Lines(userText);
        var header = lines.FirstOrDefault(l => l.StartsWith("Point: ", StringComparison.Ordinal))?[7..] ?? lines.FirstOrDefault() ?? "";
        var detail = lines.FirstOrDefault(l => l.StartsWith("What the files say: ", StringComparison.Ordinal))?[20..] ?? header;
        var question = $"Tell me about {header}?";
        return JsonSerializer.Serialize(new
        {
            qa = new[] { new { q = question, pq = question, category = "experience", tags = Array.Empty<string>(), summary = detail, details = detail } },
        });
    }

    private static string Jobs(string userText)
    {
        var files = Files(userText).Where(f => f.Lines.Count > 0).ToList();
        return JsonSerializer.Serialize(new
        {
            jobs = files.Select(f => new { job = f.Number, title = f.Lines[0], company = "", requirements = Array.Empty<string>() }).ToArray(),
            questions = files.SelectMany(f => f.Lines.Skip(1).Select(line => new
            {
                q = $"How would you approach {line.TrimEnd('.')}?", job = f.Number, category = "role_fit", tags = Array.Empty<string>(),
            })).ToArray(),
        });
    }

    /// <summary>The "### File N: name" blocks of the user text and their non-empty lines.</summary>
    private static List<(int Number, List<string> Lines)> Files(string userText)
    {
        var files = new List<(int Number, List<string> Lines)>();
        foreach (var line in Lines(userText))
        {
            if (line.StartsWith("### File ", StringComparison.Ordinal) && int.TryParse(line[9..].Split(':')[0], out var number))
                files.Add((number, []));
            else if (files.Count > 0 && !line.StartsWith("Write the ", StringComparison.Ordinal))
                files[^1].Lines.Add(line);
        }
        return files;
    }

    private static List<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
}
