/*
 * Keeps each CompressedTrajectory as its own "<Id>.json" file in one folder, next to a summary
 * index "_index.json" that lists scope, topics, tags and status per trajectory. StoreAsync writes
 * the file, adds it to the in-memory cache if that cache exists, then appends an index entry.
 * UpdateAsync rewrites the file and swaps the cached copy but leaves the index as it is.
 * LoadAllAsync reads every trajectory file and keeps the result for five minutes. A lock object
 * guards the cache and a semaphore guards the index read-modify-write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Velvovan.Core.Models;

namespace Velvovan.Core.Services;

public class TrajectoryStore
{
    private readonly string _storePath;
    private readonly string _indexPath;
    /// <summary>
    /// Null until the first LoadIndexAsync; from then on this in-memory list is what every index
    /// read returns, and _index.json is not read again.
    /// </summary>
    private List<TrajectoryIndexEntry>? _index;
    /// <summary>
    /// A SemaphoreSlim is used because the guarded section awaits file I/O, which a C# lock block
    /// cannot contain.
    /// </summary>
    private readonly SemaphoreSlim _indexLock = new(1, 1);
    private readonly object _cacheLock = new();
    /// <summary>
    /// Null until LoadAllAsync first runs; _allCacheTime records when it was filled, for the
    /// five-minute lifetime check.
    /// </summary>
    private List<CompressedTrajectory>? _allCache;
    private DateTime _allCacheTime;

    public string DataPath => _storePath;

    public TrajectoryStore(string storePath)
    {
        _storePath = storePath;
        _indexPath = Path.Combine(storePath, "_index.json");
        // CreateDirectory does nothing if the folder already exists, so later writes and
        // Directory.GetFiles find the folder in place.
        Directory.CreateDirectory(storePath);
    }

    public virtual async Task StoreAsync(CompressedTrajectory trajectory, CancellationToken ct = default)
    {
        var filePath = Path.Combine(_storePath, $"{trajectory.Id}.json");
        var json = JsonSerializer.Serialize(trajectory, JsonOptions);
        await File.WriteAllTextAsync(filePath, json, ct);

        lock (_cacheLock)
        {
            // When the cache has not been built yet nothing is added, and the next LoadAllAsync
            // reads this file from disk instead.
            _allCache?.Add(trajectory);
        }

        // The index is updated after the trajectory file is written, so a failure here leaves a
        // file that the index does not list.
        // One store at a time reads, extends and writes the shared index, so concurrent stores keep
        // every entry.
        await _indexLock.WaitAsync(ct);
        try
        {
            var index = await LoadIndexAsync(ct);
            // Org is read with ?. because trajectories read from older files may have a null Org,
            // which leaves the four scope ids null in the entry.
            index.Add(new TrajectoryIndexEntry
            {
                Id = trajectory.Id,
                ConversationId = trajectory.ConversationId,
                CreatedAt = trajectory.CreatedAt,
                DestinationTopic = trajectory.DestinationTopic,
                Tags = trajectory.Tags,
                TopicSequence = trajectory.TopicSequence,
                TurnCount = trajectory.TurnCount,
                AverageExpertiseLevel = trajectory.AverageExpertiseLevel,
                OrgId = trajectory.Org?.OrgId,
                TeamId = trajectory.Org?.TeamId,
                UserId = trajectory.Org?.UserId,
                ProjectId = trajectory.Org?.ProjectId,
                Status = trajectory.Status
            });
            // SaveIndexAsync also makes this list the cached _index.
            await SaveIndexAsync(index, ct);
        }
        finally
        {
            _indexLock.Release();
        }
    }

    public async Task<CompressedTrajectory?> LoadAsync(string trajectoryId, CancellationToken ct = default)
    {
        var filePath = Path.Combine(_storePath, $"{trajectoryId}.json");
        // An unknown id yields null instead of throwing.
        if (!File.Exists(filePath))
            return null;

        var json = await File.ReadAllTextAsync(filePath, ct);
        // EnsureLocalOrgIfMissing is not called here, so Org can be null on the returned object.
        return JsonSerializer.Deserialize<CompressedTrajectory>(json, JsonOptions);
    }

    public async Task UpdateAsync(CompressedTrajectory trajectory, CancellationToken ct = default)
    {
        var filePath = Path.Combine(_storePath, $"{trajectory.Id}.json");
        var json = JsonSerializer.Serialize(trajectory, JsonOptions);
        // Only the file and the cache change; the index entry keeps the Status, Tags and other
        // values recorded by StoreAsync.
        await File.WriteAllTextAsync(filePath, json, ct);

        lock (_cacheLock)
        {
            if (_allCache != null)
            {
                // A trajectory absent from the cache is not added; the cache stays as it was.
                var idx = _allCache.FindIndex(t => t.Id == trajectory.Id);
                if (idx >= 0)
                    _allCache[idx] = trajectory;
            }
        }
    }

    public async Task<List<CompressedTrajectory>> LoadAllAsync(CancellationToken ct = default)
    {
        lock (_cacheLock)
        {
            // Returns a new list holding the same trajectory objects, so callers may filter or
            // reorder it without altering the cache.
            if (_allCache != null && (DateTime.UtcNow - _allCacheTime).TotalMinutes < 5)
                return [.. _allCache];
        }

        var trajectories = new List<CompressedTrajectory>();
        // Names beginning with '_' are skipped, which keeps _index.json out of the trajectory
        // list.
        var files = Directory.GetFiles(_storePath, "*.json")
            .Where(f => !Path.GetFileName(f).StartsWith('_'));

        foreach (var file in files)
        {
            // A file that fails JSON parsing is silently left out; I/O errors and cancellation
            // still propagate.
            try
            {
                var json = await File.ReadAllTextAsync(file, ct);
                var t = JsonSerializer.Deserialize<CompressedTrajectory>(json, JsonOptions);
                if (t != null) trajectories.Add(t);
            }
            catch (JsonException)
            {
            }
        }

        // The freshly read list replaces the cache and restarts the five-minute window.
        lock (_cacheLock)
        {
            _allCache = trajectories;
            _allCacheTime = DateTime.UtcNow;
        }

        return [.. trajectories];
    }

    public async Task<List<TrajectoryIndexEntry>> GetIndexAsync(CancellationToken ct = default)
    {
        return await LoadIndexAsync(ct);
    }

    public async Task<int> CountAsync(CancellationToken ct = default)
    {
        var index = await LoadIndexAsync(ct);
        return index.Count;
    }

    private async Task<List<TrajectoryIndexEntry>> LoadIndexAsync(CancellationToken ct)
    {
        // The same list instance is handed to every caller, including through GetIndexAsync and
        // CountAsync.
        if (_index != null)
            return _index;

        if (File.Exists(_indexPath))
        {
            var json = await File.ReadAllTextAsync(_indexPath, ct);
            // A file containing JSON null becomes an empty index.
            _index = JsonSerializer.Deserialize<List<TrajectoryIndexEntry>>(json, JsonOptions) ?? [];
        }
        else
        {
            _index = [];
        }

        return _index;
    }

    private async Task SaveIndexAsync(List<TrajectoryIndexEntry> index, CancellationToken ct)
    {
        // _index is set before the write, so memory already holds the new entry even if the write
        // then fails.
        _index = index;
        var json = JsonSerializer.Serialize(index, JsonOptions);
        await File.WriteAllTextAsync(_indexPath, json, ct);
    }

    /// <summary>
    /// Enums are written by name, e.g. Status as "Completed", and property names keep their C#
    /// casing, unlike the camel case used for org settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>
/// One summary row per stored trajectory, so callers can filter by scope, topic or status without
/// reading every trajectory file.
/// </summary>
public class TrajectoryIndexEntry
{
    public string Id { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public List<string> Tags { get; set; } = [];
    public List<string> TopicSequence { get; set; } = [];
    public string? DestinationTopic { get; set; }
    public int TurnCount { get; set; }
    public float AverageExpertiseLevel { get; set; }
    public string? OrgId { get; set; }
    public string? TeamId { get; set; }
    public string? UserId { get; set; }
    public string? ProjectId { get; set; }
    public TrajectoryStatus Status { get; set; } = TrajectoryStatus.Completed;
}
