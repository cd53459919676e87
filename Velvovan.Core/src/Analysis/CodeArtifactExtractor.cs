using Velvovan.Core.Models;

namespace Velvovan.Core.Analysis;

/// <summary>
/// Mechanical extraction of code blocks and verbatim quotes from conversation turns, with no
/// model involved.
/// </summary>
public static class CodeArtifactExtractor
{
    private const string Fence = "```";
    private const int MaxQuoteLength = 200;

    /// <summary>
    /// The body of every fenced block in every turn, in turn order, without the fence lines or
    /// language tag; repeated bodies are kept once. An unclosed fence runs to the end of its turn.
    /// </summary>
    public static List<string> ExtractCodeBlocks(IEnumerable<Turn> turns) =>
        turns.SelectMany(t => Split(t.Content).CodeBlocks).Distinct().ToList();

    /// <summary>
    /// The first sentence outside code blocks of each user and assistant turn, prefixed with its
    /// role and cut at 200 characters; turns with no such text are skipped.
    /// </summary>
    public static List<string> ExtractVerbatimQuotes(IEnumerable<Turn> turns)
    {
        var quotes = new List<string>();
        foreach (var turn in turns)
        {
            if (turn.Role == TurnRole.System) continue;
            var sentence = FirstSentence(Split(turn.Content).Prose);
            if (sentence.Length == 0) continue;
            var prefix = turn.Role == TurnRole.User ? "User: " : "Assistant: ";
            quotes.Add(prefix + (sentence.Length <= MaxQuoteLength ? sentence : sentence[..MaxQuoteLength] + "..."));
        }
        return quotes;
    }

    private static (List<string> CodeBlocks, string Prose) Split(string content)
    {
        var blocks = new List<string>();
        var prose = new List<string>();
        List<string>? body = null;
        foreach (var line in content.Split('\n'))
        {
            if (line.TrimStart().StartsWith(Fence, StringComparison.Ordinal))
            {
                if (body is null) { body = []; continue; }
                AddBlock(blocks, body);
                body = null;
            }
            else if (body is not null) body.Add(line.TrimEnd('\r'));
            else prose.Add(line);
        }
        if (body is not null) AddBlock(blocks, body);
        return (blocks, string.Join("\n", prose));
    }

    private static void AddBlock(List<string> blocks, List<string> body)
    {
        var text = string.Join("\n", body);
        if (!string.IsNullOrWhiteSpace(text)) blocks.Add(text);
    }

    /// <summary>
    /// White space is folded; the sentence ends at the first '.', '!' or '?' followed by a space
    /// or the end of the text, else the whole text is one sentence.
    /// </summary>
    private static string FirstSentence(string prose)
    {
        var text = string.Join(' ', prose.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is '.' or '!' or '?' && (i + 1 == text.Length || text[i + 1] == ' '))
                return text[..(i + 1)];
        }
        return text;
    }
}
