using System.Text;

namespace Velvovan.Core.Indexing;

/// <summary>
/// Hierarchical Navigable Small World graph index — an approximate-nearest-
/// neighbor structure with search cost sub-linear in the number of chunks
/// (O(log n) typical vs O(n) for flat search). This is the pattern underlying
/// HNSWLib / Faiss / Qdrant / Weaviate.
///
/// Design notes:
///
///  * Reads and writes are serialized with a plain lock — queries hold the
///    lock for the whole top-K walk, which is fine at the expected scale
///    (thousands to mid-millions of chunks).
///
///  * Distances are cosine-distance = 1 - dot(a, b) for unit-normalized
///    vectors. Inputs are normalized on upsert, and query vectors are
///    normalized inside Search().
///
///  * Persistence format: a small binary header, then for each node its
///    id, layer, vector, and per-layer neighbor list. We don't persist the
///    id→node map separately — it's rebuildable from the id fields.
/// </summary>
public sealed class HnswVectorIndex : IVectorIndex
{
    private const uint Magic = 0x4B484E53; // "KHNS"
    private const int Version = 1;

    private readonly int _m;
    private readonly int _mMax;           // M for non-zero layers
    private readonly int _mMax0;          // 2·M for layer 0 (more connectivity while sparse)
    private readonly int _efConstruction; // exploration factor for insert
    private readonly int _efSearch;       // default exploration factor for search
    private readonly double _levelMultiplier;
    private readonly Random _rng;

    private readonly object _lock = new();
    private readonly Dictionary<string, int> _idToNode = new(StringComparer.Ordinal);
    private readonly List<Node> _nodes = new();
    private int _entryPoint = -1;
    private int _topLayer = -1;

    public HnswVectorIndex(int m = 16, int efConstruction = 200, int efSearch = 100, int? seed = null)
    {
        // m must exceed 1 because Math.Log(1) is 0, which would make _levelMultiplier infinite.
        if (m < 2) throw new ArgumentOutOfRangeException(nameof(m));
        // The construction beam must be able to return at least m candidates to fill a neighbor
        // list.
        if (efConstruction < m) throw new ArgumentOutOfRangeException(nameof(efConstruction));
        if (efSearch < 1) throw new ArgumentOutOfRangeException(nameof(efSearch));

        _m = m;
        _mMax = m;
        _mMax0 = m * 2;
        _efConstruction = efConstruction;
        _efSearch = efSearch;
        _levelMultiplier = 1.0 / Math.Log(m);
        _rng = seed.HasValue ? new Random(seed.Value) : new Random();
    }

    public int Count
    {
        get { lock (_lock) return _idToNode.Count; }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _idToNode.Clear();
            _nodes.Clear();
            _entryPoint = -1;
            _topLayer = -1;
        }
    }

    public bool Remove(string id)
    {
        lock (_lock)
        {
            if (!_idToNode.TryGetValue(id, out var idx)) return false;
            var node = _nodes[idx];
            node.Deleted = true;
            // The slot stays in _nodes so neighbor indices held by other nodes remain valid. The
            // empty vector makes Distance return +infinity, so traversal routes around the
            // tombstone.
            node.Vector = Array.Empty<float>();
            _idToNode.Remove(id);
            return true;
        }
    }

    public void Upsert(string id, float[] vector)
    {
        // Normalizing outside the lock keeps the critical section short.
        var normalized = VectorMath.Normalize(vector);
        lock (_lock)
        {
            if (_idToNode.TryGetValue(id, out var existing))
            {
                _nodes[existing].Vector = normalized;
                _nodes[existing].Deleted = false;
                return; // neighbor edges stay; approximate is fine
            }

            var layer = RandomLevel();
            var newNode = new Node
            {
                Id = id,
                Vector = normalized,
                Layer = layer,
                Neighbors = new List<int>[layer + 1],
            };
            for (int i = 0; i <= layer; i++) newNode.Neighbors[i] = new List<int>();

            // The index is taken before Add, so it equals the node's position in _nodes.
            var newIdx = _nodes.Count;
            _nodes.Add(newNode);
            _idToNode[id] = newIdx;

            // The first node becomes the entry point and has no edges to add.
            if (_entryPoint < 0)
            {
                _entryPoint = newIdx;
                _topLayer = layer;
                return;
            }

            // Walk down from the current top layer to (layer + 1) using greedy
            // single-neighbor descent to find a good entry point.
            var currEnter = _entryPoint;
            var oldTop = _topLayer;
            for (int l = oldTop; l > layer; l--)
            {
                currEnter = GreedySearchLayer(normalized, currEnter, l);
            }

            // For layers from min(oldTop, layer) down to 0, do full efConstruction
            // beam search; pick M closest neighbors; cross-link; shrink target
            // neighbor lists if they overflow.
            var startLayer = Math.Min(oldTop, layer);
            var entryPoints = new[] { currEnter };
            for (int l = startLayer; l >= 0; l--)
            {
                var candidates = SearchLayer(normalized, entryPoints, _efConstruction, l);
                var neighbors = SelectNeighbors(candidates, _m);

                // Write the new node's neighbor list for this layer.
                var mMaxLayer = l == 0 ? _mMax0 : _mMax;
                newNode.Neighbors[l].AddRange(neighbors);

                // Add this node as a reverse-neighbor of each chosen neighbor,
                // capping their lists at mMaxLayer via shrinkage.
                foreach (var nbrIdx in neighbors)
                {
                    var other = _nodes[nbrIdx];
                    var otherNeighbors = other.Neighbors[l];
                    otherNeighbors.Add(newIdx);
                    if (otherNeighbors.Count > mMaxLayer)
                    {
                        ShrinkNeighbors(other, l, mMaxLayer);
                    }
                }

                // Set entry points for the next layer down.
                entryPoints = candidates.Select(c => c.NodeIdx).ToArray();
            }

            // Only a node taller than the current top replaces the entry point. Equal heights keep
            // the old one.
            if (layer > oldTop)
            {
                _entryPoint = newIdx;
                _topLayer = layer;
            }
        }
    }

    public IReadOnlyList<VectorMatch> Search(float[] query, int topK, Func<string, bool>? filter = null)
    {
        if (topK <= 0) return Array.Empty<VectorMatch>();
        var normalized = VectorMath.Normalize(query);

        lock (_lock)
        {
            if (_entryPoint < 0) return Array.Empty<VectorMatch>();

            // Greedy descent through upper layers.
            var currEnter = _entryPoint;
            for (int l = _topLayer; l > 0; l--)
            {
                currEnter = GreedySearchLayer(normalized, currEnter, l);
            }

            // Full beam search over layer 0 with efSearch.
            var ef = Math.Max(_efSearch, topK);
            var candidates = SearchLayer(normalized, new[] { currEnter }, ef, 0);

            var result = new List<VectorMatch>(Math.Min(topK, candidates.Count));
            // Deleted and filtered nodes are dropped after the beam, so the result can hold fewer
            // than topK matches.
            foreach (var c in candidates.OrderBy(x => x.Distance))
            {
                var node = _nodes[c.NodeIdx];
                if (node.Deleted) continue;
                if (filter is not null && !filter(node.Id)) continue;
                // Similarity is reported as 1 - distance, which equals the dot product of the unit
                // vectors.
                result.Add(new VectorMatch(node.Id, 1f - c.Distance));
                if (result.Count >= topK) break;
            }
            return result;
        }
    }

    private int RandomLevel()
    {
        // -ln(U) · (1 / ln(M))  — the standard HNSW level sample.
        return (int)Math.Floor(-Math.Log(1.0 - _rng.NextDouble()) * _levelMultiplier);
    }

    /// <summary>
    /// Walk greedily from `entry` at `layer` until a local minimum in distance.
    /// Used for quick descent through upper layers during both search and
    /// insert.
    /// </summary>
    private int GreedySearchLayer(float[] q, int entry, int layer)
    {
        var curr = entry;
        var currDist = Distance(q, _nodes[curr].Vector);

        bool improved = true;
        // Each pass moves to the closest neighbor seen in that pass. It stops when a pass finds
        // nothing strictly closer, so the loop always terminates. A deleted entry has +infinity
        // distance, so any live neighbor improves on it.
        while (improved)
        {
            improved = false;
            var neighbors = _nodes[curr].Neighbors[layer];
            for (int i = 0; i < neighbors.Count; i++)
            {
                var nbrIdx = neighbors[i];
                var nbr = _nodes[nbrIdx];
                if (nbr.Deleted) continue;
                var d = Distance(q, nbr.Vector);
                if (d < currDist)
                {
                    currDist = d;
                    curr = nbrIdx;
                    improved = true;
                }
            }
        }
        return curr;
    }

    /// <summary>
    /// Beam search over `layer` starting from `entryPoints`, keeping a
    /// candidate heap of size `ef`. Returns the top `ef` closest nodes seen.
    /// This is the core HNSW "search-layer" routine from the paper.
    /// </summary>
    private List<Candidate> SearchLayer(float[] q, int[] entryPoints, int ef, int layer)
    {
        var visited = new HashSet<int>(entryPoints);

        // candidates: min-heap on distance (closest first).
        var candidates = new PriorityQueue<int, float>();
        // results: max-heap on distance (farthest first) — keeps top-ef.
        var results = new PriorityQueue<int, float>();

        foreach (var ep in entryPoints)
        {
            var d = Distance(q, _nodes[ep].Vector);
            candidates.Enqueue(ep, d);
            // PriorityQueue is a min-heap, so storing -d makes the farthest kept result dequeue
            // first.
            results.Enqueue(ep, -d); // negate for max-heap emulation
        }

        while (candidates.Count > 0)
        {
            candidates.TryPeek(out _, out var candDist);
            results.TryPeek(out _, out var worstNeg);
            var worstDist = -worstNeg;
            // Stop once the nearest unexpanded candidate is farther than the worst kept result and
            // the result set is full.
            if (candDist > worstDist && results.Count >= ef) break;

            var curr = candidates.Dequeue();
            var neighbors = _nodes[curr].Neighbors[layer];
            for (int i = 0; i < neighbors.Count; i++)
            {
                var nbrIdx = neighbors[i];
                if (!visited.Add(nbrIdx)) continue;
                var nbr = _nodes[nbrIdx];
                var d = Distance(q, nbr.Vector);

                results.TryPeek(out _, out var worstNegNow);
                var worstDistNow = results.Count == 0 ? float.PositiveInfinity : -worstNegNow;
                if (d < worstDistNow || results.Count < ef)
                {
                    candidates.Enqueue(nbrIdx, d);
                    results.Enqueue(nbrIdx, -d);
                    // This evicts the farthest result, holding the set at ef entries.
                    if (results.Count > ef) results.Dequeue();
                }
            }
        }

        var list = new List<Candidate>(results.Count);
        // The list comes out farthest-first. Callers sort it themselves.
        while (results.TryDequeue(out var idx, out var negD))
        {
            list.Add(new Candidate(idx, -negD));
        }
        return list;
    }

    private static List<int> SelectNeighbors(List<Candidate> candidates, int m)
    {
        // Simple "closest M" policy, rather than the paper's diversity heuristic.
        return candidates.OrderBy(c => c.Distance).Take(m).Select(c => c.NodeIdx).ToList();
    }

    private void ShrinkNeighbors(Node node, int layer, int mMax)
    {
        // Score all current neighbors by distance from `node`, keep closest mMax.
        var scored = node.Neighbors[layer]
            .Select(idx => new Candidate(idx, Distance(node.Vector, _nodes[idx].Vector)))
            .OrderBy(c => c.Distance)
            .Take(mMax)
            .Select(c => c.NodeIdx)
            .ToList();
        // The list is replaced rather than edited. Distances are measured from this node's own
        // vector.
        node.Neighbors[layer] = scored;
    }

    private static float Distance(float[] a, float[] b)
    {
        // Cosine-similarity distance: 1 - dot(u, v) for unit vectors.
        if (a.Length == 0 || b.Length == 0) return float.PositiveInfinity;
        // For unit vectors this lies in [0, 2]: identical gives 0, orthogonal gives 1, opposite
        // gives 2.
        return 1f - VectorMath.DotProduct(a, b);
    }

    // --- Persistence ---------------------------------------------------

    public void Save(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        lock (_lock)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(_m);
            writer.Write(_efConstruction);
            writer.Write(_efSearch);
            writer.Write(_entryPoint);
            writer.Write(_topLayer);
            writer.Write(_nodes.Count);
            foreach (var node in _nodes)
            {
                if (node.Deleted)
                {
                    // Tombstones still take a slot, so stored neighbor indices map to the same
                    // positions on load. Live nodes write their id length here, which is never
                    // negative. Their neighbor lists follow, so a search can still pass through
                    // them after a reload.
                    writer.Write(-1); // tombstone marker
                }
                else
                {
                    var idBytes = Encoding.UTF8.GetBytes(node.Id);
                    writer.Write(idBytes.Length);
                    writer.Write(idBytes);
                    writer.Write(node.Layer);
                    writer.Write(node.Vector.Length);
                    for (int i = 0; i < node.Vector.Length; i++) writer.Write(node.Vector[i]);
                }
                writer.Write(node.Neighbors.Length);
                for (int l = 0; l < node.Neighbors.Length; l++)
                {
                    var nbrs = node.Neighbors[l];
                    writer.Write(nbrs.Count);
                    for (int j = 0; j < nbrs.Count; j++) writer.Write(nbrs[j]);
                }
            }
        }
    }

    public bool TryLoad(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadUInt32();
        // Only a magic mismatch returns false. A wrong version or wrong hyperparameters throw.
        if (magic != Magic) return false;
        var version = reader.ReadInt32();
        if (version != Version) throw new InvalidDataException($"Unsupported HNSW index version {version}");
        var fileM = reader.ReadInt32();
        var fileConstruct = reader.ReadInt32();
        var fileSearch = reader.ReadInt32();
        // Neighbor lists were capped using these values, so a snapshot built with others is
        // refused. The header is checked before any state is cleared.
        if (fileM != _m || fileConstruct != _efConstruction || fileSearch != _efSearch)
        {
            throw new InvalidDataException(
                $"HNSW snapshot hyperparameters (M={fileM}, efC={fileConstruct}, efS={fileSearch}) " +
                $"don't match this index (M={_m}, efC={_efConstruction}, efS={_efSearch}).");
        }

        lock (_lock)
        {
            _idToNode.Clear();
            _nodes.Clear();
            _entryPoint = reader.ReadInt32();
            _topLayer = reader.ReadInt32();
            var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var tag = reader.ReadInt32();
                // Reloaded tombstones keep the empty default vector and are never added to
                // _idToNode; their neighbor lists are read like a live node's.
                var id = string.Empty;
                var layer = 0;
                var vector = Array.Empty<float>();
                if (tag >= 0)
                {
                    var idBytes = reader.ReadBytes(tag);
                    id = Encoding.UTF8.GetString(idBytes);
                    layer = reader.ReadInt32();
                    var vectorLen = reader.ReadInt32();
                    vector = new float[vectorLen];
                    for (int j = 0; j < vectorLen; j++) vector[j] = reader.ReadSingle();
                }
                var neighborLayers = reader.ReadInt32();
                var neighbors = new List<int>[neighborLayers];
                for (int l = 0; l < neighborLayers; l++)
                {
                    var nbrCount = reader.ReadInt32();
                    var nbrs = new List<int>(nbrCount);
                    for (int k = 0; k < nbrCount; k++) nbrs.Add(reader.ReadInt32());
                    neighbors[l] = nbrs;
                }

                var node = new Node
                {
                    Id = id,
                    Vector = vector,
                    Layer = layer,
                    Neighbors = neighbors,
                    Deleted = tag < 0,
                };
                // The key is set before Add, so the mapped index is the new node's position.
                if (tag >= 0) _idToNode[id] = _nodes.Count;
                _nodes.Add(node);
            }
        }
        return true;
    }

    /// <summary>
    /// NodeIdx is a position in _nodes. Distance is cosine distance to the query.
    /// </summary>
    private readonly record struct Candidate(int NodeIdx, float Distance);

    /// <summary>
    /// A node is never removed from _nodes while other nodes may reference it. Deleted nodes keep
    /// their neighbor lists.
    /// </summary>
    private sealed class Node
    {
        public string Id = string.Empty;
        public float[] Vector = Array.Empty<float>();
        public int Layer;
        public List<int>[] Neighbors = Array.Empty<List<int>>();
        public bool Deleted;
    }
}
