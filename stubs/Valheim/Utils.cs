// Stands in for the game's small helpers: Utils, the stable string hash, the short zone vector Vector2s and the
// world generator's biome test.
using UnityEngine;

public static class Utils
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b) => Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z));

    public static int FloorToInt(float value) => (int)System.MathF.Floor(value);

    // An instance is named after its prefab plus "(Clone)".
    public static string GetPrefabName(string name) { int end = name.IndexOf('('); return end < 0 ? name : name.Substring(0, end).Trim(); }
}

public static class StringExtensionMethods
{
    // Deterministic across runs: two interleaved djb2 hashes over the characters.
    public static int GetStableHashCode(this string str)
    {
        int hash1 = 5381, hash2 = 5381;
        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i == str.Length - 1 || str[i + 1] == '\0') break;
            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }
        return hash1 + hash2 * 1566083941;
    }
}

public struct Vector2s : System.IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    public WorldGenerator() => instance = this;
    // The far north of the map.
    public static bool IsDeepnorth(float x, float y) => y > 12000f;
}
