// Stands in for the game's own assembly (assembly_valheim): small helpers the game shares.
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>The prefab an object was made from: its name without the "(Clone)" an instance gets.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        int cut = gameObject.name.IndexOf('(');
        return cut < 0 ? gameObject.name : gameObject.name.Substring(0, cut).TrimEnd();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        int odd = 5381, even = 5381;
        for (int i = 0; i < str.Length; i++)
        {
            if (i % 2 == 0)
            {
                even = ((even << 5) + even) ^ str[i];
            }
            else
            {
                odd = ((odd << 5) + odd) ^ str[i];
            }
        }
        return even + odd * 1566083941;
    }
}

namespace Splatform
{
    // Who made a pin, on the player's platform.
    public struct PlatformUserID
    {
    }
}
