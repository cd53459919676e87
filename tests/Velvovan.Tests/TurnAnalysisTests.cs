/*
 * Checks the keyword-based turn analyzer and its optional LLM refinement. The analyzer sets each
 * turn's intent, topic and expertise signal, then marks topic shifts across the conversation and
 * sets its entry topic. LLM refinement then re-analyzes only some user turns through the
 * summarizer and recomputes shifts from the new topics.
 */
using Velvovan.Core.Analysis;
using Velvovan.Core.Models;

namespace Velvovan.Tests;

public class TurnAnalysisTests
{
    [Fact]
    public void AnalyzeConversation_SetsIntentTopicExpertiseShiftsAndEntryTopic()
    {
        // Five alternating turns. The third and fourth carry no topic keyword, which tests how
        // shift detection treats turns without a topic.
        var conversation = Conversations.Make("acme", "alpha",
            "What is the latency budget for this server?",
            "Deploy the server to the cloud with docker.",
            "ok",
            "Sure.",
            "Explain the transformer attention mechanism and the KV-cache.");

        new TurnAnalyzer().AnalyzeConversation(conversation);

        var turns = conversation.Turns;
        // Only the first turn is a question. The assistant turns and the two later user turns all
        // come out as FollowUp.
        Assert.Equal([TurnIntent.Question, TurnIntent.FollowUp, TurnIntent.Acknowledgment, TurnIntent.FollowUp, TurnIntent.FollowUp], turns.Select(t => t.Intent));
        Assert.Equal(["performance", "infrastructure", null, null, "architecture"], turns.Select(t => t.Topic));
        // Expertise falls in bands of 0.1, 0.3, 0.5, 0.7 and 0.9. Turns with no signal get the
        // middle value, 0.5.
        Assert.Equal([0.3f, 0.5f, 0.5f, 0.5f, 0.9f], turns.Select(t => t.ExpertiseSignal));
        Assert.Equal([false, true, false, false, true], turns.Select(t => t.IsTopicShift));
        // Topic-less turns leave the baseline, so the last turn shifts from infrastructure.
        Assert.Equal([null, "performance", null, null, "infrastructure"], turns.Select(t => t.TopicShiftFrom));
        // The entry topic is the first topic found, which here is the first turn's.
        Assert.Equal("performance", conversation.EntryTopic);
    }

    [Fact]
    public void AnalyzeTurn_ClassifiesIntentsInPriorityOrderAndBandsExpertise()
    {
        var analyzer = new TurnAnalyzer();
        // Analyzes one turn on its own, without conversation context, and returns it for
        // inspection.
        Turn Analyze(string text, TurnRole role = TurnRole.User)
        {
            var turn = new Turn { Role = role, Content = text };
            analyzer.AnalyzeTurn(turn);
            return turn;
        }

        // Meta outranks Correction even though the text opens with "no,". Each following case
        // likewise shows a higher-priority intent beating a lower one.
        Assert.Equal(TurnIntent.Meta, Analyze("no, tell me how you work").Intent);
        Assert.Equal(TurnIntent.Correction, Analyze("no, I meant the other one, can you explain?").Intent);
        Assert.Equal(TurnIntent.Clarification, Analyze("can you explain this?").Intent);
        // Acknowledgment beats Question despite the question mark.
        Assert.Equal(TurnIntent.Acknowledgment, Analyze("thanks, what next?").Intent);
        // "ok" and "yes" count only as whole words.
        Assert.Equal(TurnIntent.Question, Analyze("Is the token broken?").Intent);
        // "yesterday" does not count as "yes", so "build" decides TaskRequest.
        Assert.Equal(TurnIntent.TaskRequest, Analyze("build it like yesterday").Intent);
        // Exploration phrasing outranks the "build" task keyword.
        Assert.Equal(TurnIntent.Exploration, Analyze("I wonder if we could build a faster parser for it").Intent);
        Assert.Equal(TurnIntent.TaskRequest, Analyze("please implement the parser for these long inputs?").Intent);
        // Question is found from "why" alone, with no question mark.
        Assert.Equal(TurnIntent.Question, Analyze("why is the parser slow for long inputs today").Intent);
        // "okay" is not the whole word "ok", so nothing matches and the turn falls back to
        // FollowUp.
        Assert.Equal(TurnIntent.FollowUp, Analyze("the parser is slow for these long inputs, okay").Intent);
        // The same clarifying text from the assistant comes out as FollowUp.
        Assert.Equal(TurnIntent.FollowUp, Analyze("can you explain?", TurnRole.Assistant).Intent);

        Assert.Equal(0.9f, Analyze("latent embedding space of an autoregressive model").ExpertiseSignal);
        Assert.Equal(0.7f, Analyze("fine-tune it").ExpertiseSignal);
        Assert.Equal(0.5f, Analyze("embedding, but explain it").ExpertiseSignal);
        Assert.Equal(0.3f, Analyze("how do I start").ExpertiseSignal);
        Assert.Equal(0.1f, Analyze("what is it? explain it simple, I don't understand").ExpertiseSignal);
        // The same beginner-style text from the assistant gets the neutral 0.5, not 0.1.
        Assert.Equal(0.5f, Analyze("what is it? explain it simple", TurnRole.Assistant).ExpertiseSignal);
    }

    [Fact]
    public async Task EnhanceWithLlmAsync_AsksOnlyForWeakLongUserTurnsAndDetectsShiftsWithTheirTopics()
    {
        var conversation = Conversations.Make("acme", "alpha",
            "Tell me about growing tomatoes",
            "Plant them in the sun.",
            "hmm, sure",
            "Right.",
            "Why does the docker deploy fail?");
        var analyzer = new TurnAnalyzer();
        // The keyword pass runs first. The LLM pass then refines its results rather than replacing
        // them wholesale.
        analyzer.AnalyzeConversation(conversation);
        var summarizer = new RecordingSummarizer();

        await analyzer.EnhanceWithLlmAsync(conversation, summarizer);

        // Only the first turn goes to the LLM. Assistant turns, the short "hmm, sure" and the
        // keyword-tagged docker question are all left out.
        Assert.Equal(["Tell me about growing tomatoes"], summarizer.AnalyzedTurns);
        var first = conversation.Turns[0];
        // The LLM's topic, intent and expertise overwrite all three keyword values on that turn.
        Assert.Equal(("llm-topic", TurnIntent.Question, 0.8f), (first.Topic, first.Intent, first.ExpertiseSignal));
        Assert.Equal(TurnIntent.FollowUp, conversation.Turns[2].Intent);
        Assert.True(conversation.Turns[4].IsTopicShift);
        // Shifts are recomputed after refinement, so the last turn now shifts away from the
        // LLM-supplied topic.
        Assert.Equal("llm-topic", conversation.Turns[4].TopicShiftFrom);
        // The keyword pass had already found an entry topic, and it is kept.
        Assert.Equal("infrastructure", conversation.EntryTopic);
    }
}
