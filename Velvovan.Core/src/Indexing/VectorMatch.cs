namespace Velvovan.Core.Indexing;

/// <summary>
/// One search hit: the stored id and its cosine similarity to the query (higher is closer).
/// </summary>
public sealed record VectorMatch(string Id, float Score);
