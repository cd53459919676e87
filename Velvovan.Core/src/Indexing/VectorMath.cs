namespace Velvovan.Core.Indexing;

/// <summary>
/// Vector helpers shared by the indexes.
/// </summary>
public static class VectorMath
{
    /// <summary>
    /// Returns a new unit-length copy; the input is never changed. A zero vector comes back as
    /// zeros.
    /// </summary>
    public static float[] Normalize(float[] vector)
    {
        var magnitude = MathF.Sqrt(DotProduct(vector, vector));
        var result = new float[vector.Length];
        if (magnitude == 0) return result;
        for (int i = 0; i < vector.Length; i++) result[i] = vector[i] / magnitude;
        return result;
    }

    /// <summary>
    /// Plain sum of products; callers pass vectors of equal length.
    /// </summary>
    public static float DotProduct(float[] a, float[] b)
    {
        float sum = 0;
        for (int i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}
