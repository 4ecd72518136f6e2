// Stand-in for Valheim's Utils (compression and component helpers); not the game's code.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    /// <summary>Compresses the bytes as one gzip member.</summary>
    public static byte[] Compress(byte[] inputArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream gzip = new GZipStream(output, CompressionLevel.Fastest, true))
            {
                gzip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (MemoryStream input = new MemoryStream(inputArray))
        using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    /// <summary>
    /// The components of type T under go whose own GameObject and every GameObject between it and
    /// go are active; Behaviours count only when enabled. go's own active flag is not looked at,
    /// so a prefab kept under an inactive container still answers.
    /// </summary>
    public static T[] GetEnabledComponentsInChildren<T>(GameObject go) where T : Component
    {
        List<T> result = new List<T>();
        Collect(go.transform, result);
        return result.ToArray();
    }

    static void Collect<T>(Transform node, List<T> result) where T : Component
    {
        foreach (T component in node.GetComponents<T>())
        {
            if (component is Behaviour behaviour && !behaviour.enabled) continue;
            result.Add(component);
        }
        for (int i = 0; i < node.childCount; i++)
        {
            Transform child = node.GetChild(i);
            if (child.gameObject.activeSelf) Collect(child, result);
        }
    }

    /// <summary>The prefab name of an instance: its name without Unity's "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.TrimEnd();
    }
}
