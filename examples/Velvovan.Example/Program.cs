// The library's example: a host that records one conversation for a team and shows what the
// libraries find for it in the organisation's earlier trajectories.
using Velvovan.Convergence;
using Velvovan.Core.Models;
using Velvovan.Core.Services;

// UsageError prints this text to standard error and the process then exits with code 2.
const string Usage =
    "usage: dotnet run --project examples/Velvovan.Example -- <data-folder> <org> <team> <conversation-file> [Active|Completed]";

// Only four or five arguments are accepted. A fifth must be exactly "Active" or "Completed" with
// that casing, so the Enum.Parse below cannot fail.
if (args.Length is < 4 or > 5 || (args.Length == 5 && args[4] is not ("Active" or "Completed")))
    return UsageError();
var (dataFolder, orgId, teamId) = (args[0], args[1], args[2]);
// Without a fifth argument the stored trajectory is marked Completed.
var status = args.Length == 5 ? Enum.Parse<TrajectoryStatus>(args[4]) : TrajectoryStatus.Completed;

var conversation = new Conversation { Org = new OrganizationContext { OrgId = orgId, TeamId = teamId } };
string[] lines;
// Only I/O and access errors become a usage error; any other exception from the read propagates.
try { lines = File.ReadAllLines(args[3]); }
catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return UsageError(); }
(TurnRole Role, List<string> Lines)? current = null;
// A line beginning with "user:" or "assistant:" in any casing starts a new turn. Other lines join
// the current turn, and lines before the first marker are dropped because current is still null.
foreach (var line in lines)
{
    TurnRole? role = line.StartsWith("user:", StringComparison.OrdinalIgnoreCase) ? TurnRole.User
        : line.StartsWith("assistant:", StringComparison.OrdinalIgnoreCase) ? TurnRole.Assistant : null;
    if (role is null) { current?.Lines.Add(line); continue; }
    AddCurrentTurn();
    // The text after the first colon, with leading white space trimmed, becomes the turn's first
    // line. For example "User:  why?" gives "why?".
    current = (role.Value, [line[(line.IndexOf(':') + 1)..].TrimStart()]);
}
// Adds the last open turn, which no later marker would otherwise add.
AddCurrentTurn();
// A file with no role markers yields no turns and counts as a usage error.
if (conversation.Turns.Count == 0) return UsageError();

var settings = await new OrgSettingsStore(dataFolder).LoadAsync();
// Only the exact mode "ollama" selects the Ollama service; any other value uses
// FakeEmbeddingService.
var embedding = settings.Embedding.Mode == "ollama"
    ? (IEmbeddingService)new OllamaEmbeddingService(settings.Embedding.OllamaEndpoint, settings.Embedding.OllamaModel)
    : new FakeEmbeddingService();
// The predictor reads this store directly, while the detectors and the reuse service go through
// the repository wrapped around it.
var store = new TrajectoryStore(Path.Combine(dataFolder, "trajectories"));
var repository = new LocalTrajectoryRepository(store);
var detection = settings.Detection;
// Thresholds are read from the settings as double and cast to float for the detectors.
var duplicates = new DuplicateDetector(repository, embedding, (float)detection.DuplicateThreshold);
var convergence = new ConvergenceDetector(repository, embedding, (float)detection.ConvergenceThreshold);
var reuse = new AnswerReuseService(repository, embedding, (float)detection.ReuseThreshold);

Console.WriteLine($"Conversation of {conversation.Turns.Count} turns for {orgId}/{teamId}, embeddings: {settings.Embedding.Mode}");

// These checks run before the conversation is compressed and stored at 199, so it is not yet among
// the stored trajectories.
var duplicateReport = await duplicates.CheckForDuplicatesAsync(conversation, orgId);
Print("Duplicates", duplicateReport.Matches.Select(m => $"{m.TrajectoryId} team {m.TeamId} {m.Similarity:F2} {m.Status} {m.ReasoningPath}"));
// The reuse query is the first user turn, or an empty string when the file holds only assistant
// turns.
var reuseReport = await reuse.FindReusableAnswersAsync(
    conversation.Turns.FirstOrDefault(t => t.Role == TurnRole.User)?.Content ?? string.Empty, orgId);
Print($"Reusable answers (turns saved {reuseReport.EstimatedTurnsSaved})",
    reuseReport.Answers.Select(a => $"{a.TrajectoryId} team {a.SourceTeamId} {a.Similarity:F2} {a.ReasoningPath}"));
var prediction = await new TrajectoryPredictor(store, embedding).PredictAsync(conversation);
Print($"Prediction (confidence {prediction.Confidence:F2})",
    prediction.PredictedNextTopics.Select(p => $"{p.Topic} p={p.Probability:F2} in ~{p.EstimatedTurnsAway} turns")
        .Concat(prediction.SuggestedPreload));

// The status from the command line replaces whatever the compressor set.
var trajectory = await new ConversationCompressor(embedding).CompressAsync(conversation);
trajectory.Status = status;
// The trajectory is stored first, so the overlap, historic and convergence checks below and the
// org-wide scan all see it.
await repository.StoreAsync(trajectory);
Console.WriteLine($"Stored {trajectory.Id} ({status}): {trajectory.ReasoningPath}; topics {string.Join(", ", trajectory.TopicSequence)}; " +
    $"tags {string.Join(", ", trajectory.Tags)}; importance {trajectory.ImportanceScore:F2}");

var overlaps = await duplicates.CheckForActiveOverlapsAsync(trajectory, orgId);
Print("Active overlaps", overlaps.Select(o => $"{o.OtherTrajectoryId} team {o.OtherTeamId} {o.Similarity:F2} cross-team {o.IsCrossTeam}"));
var historic = await duplicates.CheckForHistoricAnswersAsync(trajectory, orgId);
Print("Historic answers", historic.Select(h => $"{h.AnswerTrajectoryId} team {h.AnswerTeamId} {h.Similarity:F2} {h.AnswerReasoningPath}"));
var newConvergences = await convergence.CheckTrajectoryConvergenceAsync(trajectory, orgId);
Print("Convergence for this trajectory", newConvergences.Select(Describe));

var orgReport = await convergence.DetectConvergenceAsync(orgId);
Print($"Org-wide convergence ({orgReport.TotalTrajectoriesScanned} scanned)", orgReport.Convergences.Select(Describe));
var frequent = await reuse.FindFrequentQuestionsAsync(orgId);
Print("Frequent questions", frequent.Select(f => $"{f.Occurrences}x teams {string.Join(", ", f.TeamsInvolved)}: {f.ReasoningPath}"));
// The overlaps and historic answers carry no id of their own trajectory, so each is paired with
// the new trajectory's id to form a cluster edge.
var clusters = ConvergenceClusterer.Cluster(
    await repository.LoadByOrgAsync(orgId),
    orgReport.Convergences,
    overlaps.Select(o => (trajectory.Id, o)),
    historic.Select(h => (trajectory.Id, h)));
Print("Clusters", clusters.Select(c =>
    $"{c.Members.Count} members, teams {string.Join(", ", c.TeamIds)}, destination {c.DominantDestination}, similarity {c.AverageEdgeSimilarity:F2}"));

// The repository is flushed before exit. The embedding service is disposed only if it implements
// IDisposable.
await repository.FlushAsync();
(embedding as IDisposable)?.Dispose();
return 0;

static int UsageError()
{
    Console.Error.WriteLine(Usage);
    return 2;
}

// A local function that captures current and conversation. It joins the turn's lines with "\n" and
// trims the whole text. It does nothing while no turn is open.
void AddCurrentTurn()
{
    if (current is { } turn) conversation.AddTurn(turn.Role, string.Join("\n", turn.Lines).Trim());
}

static string Describe(ConvergencePair p) =>
    $"{p.TrajectoryA.TrajectoryId} ({p.TrajectoryA.TeamId}) ~ {p.TrajectoryB.TrajectoryId} ({p.TrajectoryB.TeamId}): " +
    $"{p.ConvergenceType}, destination {p.DestinationSimilarity:F2}, entry {p.EntrySimilarity:F2}";

// The items are materialised once, and an empty list prints "none" after the title.
static void Print(string title, IEnumerable<string> items)
{
    var list = items.ToList();
    Console.WriteLine($"{title}: {(list.Count == 0 ? "none" : "")}");
    foreach (var item in list) Console.WriteLine("  " + item);
}
