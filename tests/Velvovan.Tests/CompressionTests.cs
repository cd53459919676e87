using Velvovan.Core.Models;
using Velvovan.Core.Services;

namespace Velvovan.Tests;

public class CompressionTests
{
    [Fact]
    public async Task CompressAsync_BuildsTrajectoryWithEmbeddingsArtifactsAndQuotes()
    {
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
        Assert.All(new[] { trajectory.Embedding, trajectory.EntryEmbedding, trajectory.DestinationEmbedding },
            e => Assert.Equal(256, e!.Length));
        Assert.Equal(["class Foo { }", "docker run app"], trajectory.CodeArtifacts);
        Assert.Equal([
            "User: How do I fix this build error in my function?",
            "Assistant: The compile fails because of a missing class.",
            "User: Thanks, now how do we deploy it to the server?",
            "Assistant: Deploy with docker.",
        ], trajectory.VerbatimQuotes);
        Assert.Empty(trajectory.ContentSummary);
    }
}
