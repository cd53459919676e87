/*
 * Checks that ConversationCompressor builds a trajectory from a conversation: topic sequence,
 * reasoning path, the three embeddings, code artifacts, quotes, tags and importance score. It also
 * checks when an injected summarizer is called and how the texts for the embedding zones are laid
 * out. CodeArtifactExtractor is checked on its own for repeated, unclosed and code-only blocks and
 * for long quotes. All embeddings come from FakeEmbeddingService.
 */
using Velvovan.Core.Analysis;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class CompressionTests
{
    [Fact]
    public async Task CompressAsync_BuildsTrajectoryWithEmbeddingsArtifactsAndQuotes()
    {
        // Conversations.Make alternates roles starting with the user, as the "User:" and
        // "Assistant:" prefixes asserted below show.
        var conversation = Conversations.Make("acme", "alpha",
            "How do I fix this build error in my function?",
            "The compile fails because of a missing class. Try this:\n```csharp\nclass Foo { }\n```\nThen rebuild.",
            "Thanks, now how do we deploy it to the server?",
            "Deploy with docker. Use:\n```\ndocker run app\n```");

        var trajectory = await new ConversationCompressor(new FakeEmbeddingService()).CompressAsync(conversation);

        Assert.Equal(["coding", "infrastructure"], trajectory.TopicSequence);
        Assert.Equal("coding → infrastructure (from TaskRequest to Question)", trajectory.ReasoningPath);
        Assert.Equal("infrastructure", trajectory.DestinationTopic);
        Assert.Equal(4, trajectory.TurnCount);
        Assert.Equal(conversation.Org, trajectory.Org);
        // FakeEmbeddingService yields 256-long vectors for the overall, entry and destination
        // embeddings alike.
        Assert.All(new[] { trajectory.Embedding, trajectory.EntryEmbedding, trajectory.DestinationEmbedding },
            e => Assert.Equal(256, e!.Length));
        // Only the fence bodies are kept, without the "csharp" tag or the fence lines.
        Assert.Equal(["class Foo { }", "docker run app"], trajectory.CodeArtifacts);
        // Each quote ends at the first '.', '!' or '?' followed by a space. So "Try this:" and the
        // text after each code block never reach a quote.
        Assert.Equal([
            "User: How do I fix this build error in my function?",
            "Assistant: The compile fails because of a missing class.",
            "User: Thanks, now how do we deploy it to the server?",
            "Assistant: Deploy with docker.",
        ], trajectory.VerbatimQuotes);
        // No summarizer was given, so the summary stays empty.
        Assert.Empty(trajectory.ContentSummary);
        Assert.Equal(["task-oriented", "quick-exchange", "purely-practical"], trajectory.Tags);
        // 4 turns 0.20 + 2 topics 0.16 + expertise (0.3 + 0.5) / 2 × 0.15 = 0.42.
        Assert.Equal(0.42f, trajectory.ImportanceScore, 3);
    }

    [Fact]
    public async Task CompressAsync_UsesTheSummarizerOnlyWithTwoOrMoreTurns()
    {
        // RecordingSummarizer counts its calls. The asserts below show the summary and the two
        // insights it returns.
        var summarizer = new RecordingSummarizer();
        var compressor = new ConversationCompressor(new FakeEmbeddingService(), summarizer);

        // A one-turn conversation does not reach the summarizer.
        var single = await compressor.CompressAsync(Conversations.Make("acme", "alpha", "hello there friend"));
        Assert.Equal(0, summarizer.SummarizeCalls);
        Assert.Empty(single.ContentSummary);

        var trajectory = await compressor.CompressAsync(Conversations.Make("acme", "alpha",
            "I wonder how the transformer attention layers work?",
            "They weigh each input.",
            "can you explain the attention weights again?",
            "Sure, each head scores every input.",
            "no, I meant the model architecture as a whole"));

        Assert.Equal(1, summarizer.SummarizeCalls);
        Assert.Equal("Summary of 5 turns.", trajectory.ContentSummary);
        Assert.Equal(["first insight", "second insight"], trajectory.KeyInsights);
        // Five alternating turns hold three user turns, and the test expects one intent for each
        // of them.
        Assert.Equal([TurnIntent.Exploration, TurnIntent.Clarification, TurnIntent.Correction], trajectory.IntentSequence);
        Assert.Equal("architecture (from Exploration to Correction)", trajectory.ReasoningPath);
        Assert.Equal(["curiosity-driven", "focused", "purely-theoretical"], trajectory.Tags);
        // 5 turns 0.25 + 1 topic 0.08 + clarification and correction 0.16 + 2 insights 0.12
        // + expertise (0.7 + 0.3 + 0.7) / 3 × 0.15 = 0.695.
        Assert.Equal(0.695f, trajectory.ImportanceScore, 3);
    }

    [Fact]
    public async Task CompressAsync_CollapsesOnlyConsecutiveRepeatedTopics()
    {
        // Two coding turns in a row collapse to one topic, but coding's return after
        // infrastructure is kept, giving two shifts.
        var trajectory = await new ConversationCompressor(new FakeEmbeddingService()).CompressAsync(
            Conversations.Make("acme", "alpha",
                "fix the code", "Sure.", "the code error again", "Sure.",
                "deploy to the server", "Sure.", "back to the compile error"));

        Assert.Equal(["coding", "infrastructure", "coding"], trajectory.TopicSequence);
        Assert.Equal(2, trajectory.TopicShiftCount);
        Assert.Equal("coding", trajectory.DestinationTopic);
    }

    [Fact]
    public void CodeArtifactExtractor_DropsRepeatsSkipsCodeOnlyTurnsAndCutsLongQuotes()
    {
        // The first turn is only code. The second repeats that block and ends inside an unclosed
        // fence. The third opens with a 205-character sentence.
        var conversation = Conversations.Make("acme", "alpha",
            "```python\nprint(1)\n```",
            "Same again:\n```\nprint(1)\n```\nand unclosed:\n```sh\nls -l",
            new string('w', 205) + ". Second sentence.");
        // The system turn is added to the list directly and is skipped by quote extraction.
        conversation.Turns.Add(new Turn { Role = TurnRole.System, Content = "System prompt." });

        // The repeated print(1) is kept once, and the unclosed fence runs to the end of its turn.
        Assert.Equal(["print(1)", "ls -l"], CodeArtifactExtractor.ExtractCodeBlocks(conversation.Turns));
        // The code-only first turn gives no quote. The assistant's prose folds to one line with no
        // sentence end, so all of it is kept. The long sentence is cut to 200 characters plus
        // "...".
        Assert.Equal(["Assistant: Same again: and unclosed:", "User: " + new string('w', 200) + "..."],
            CodeArtifactExtractor.ExtractVerbatimQuotes(conversation.Turns));
    }

    [Fact]
    public void BuildInputs_PickTheirZonesAndCutLongMessages()
    {
        // 201 characters, one more than the 200-character cut.
        var longFirst = new string('f', 201);

        Assert.Equal(
            "Topics: a, b\nPath: a → b\nSummary: sum\nKey insights: i1; i2\nStarted with: " + longFirst[..200] + "...\nMid-conversation: mid",
            ConversationCompressor.BuildEmbeddingInput(["a", "b"], "a → b", "sum", ["i1", "i2"], longFirst, "mid", longFirst));
        // A null summary and empty insights leave out their lines, while empty topics still give a
        // "Topics: " line.
        Assert.Equal("Topics: \nPath: p\nEnded with: last",
            ConversationCompressor.BuildEmbeddingInput([], "p", null, [], null, null, "last"));
        // The entry zone uses the first two of four topics, and the destination zone uses the last
        // three.
        Assert.Equal("Entry topics: a, b\nStarted with: first",
            ConversationCompressor.BuildEntryZoneInput(["a", "b", "c", "d"], "first"));
        Assert.Equal("Destination topics: b, c, d\nSummary: sum\nEnded with: last",
            ConversationCompressor.BuildDestinationZoneInput(["a", "b", "c", "d"], "sum", [], "last"));
    }
}
