/*
 * Removes a chest strap from one body armor's equipped and dropped meshes by dropping a listed set
 * of triangles. Apply accepts a skinned or a plain mesh renderer, gets or builds a strap-free copy
 * of its shared mesh and swaps it in. Copies are cached per source mesh, so each source is
 * processed only once, even when the bundled mask does not match.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

internal static class BlueSandChestStrap
{
    /// <summary>
    /// A null value records a failed match, so that mesh is never retried.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> StraplessMeshes = new Dictionary<Mesh, Mesh>();
    internal static void Apply(Renderer renderer, ManualLogSource log)
    {
        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
        MeshFilter filter = skinned ? null : renderer.GetComponent<MeshFilter>();
        Mesh source = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
        if (!source || (source.name != "mdl_cha_blueSandArmor" &&
                source.name != "mdl_cha_blueSandArmorWorld")) return;
        Mesh strapless;
        if (!StraplessMeshes.TryGetValue(source, out strapless))
        {
            strapless = RemoveChestStrap(source);
            StraplessMeshes.Add(source, strapless);
            if (!strapless)
                log.LogWarning("Chest strap mask did not match " + source.name);
        }
        if (!strapless) return;
        if (skinned) skinned.sharedMesh = strapless;
        else filter.sharedMesh = strapless;
    }
    private static Mesh RemoveChestStrap(Mesh source)
    {
        // The resource named after the mesh holds the expected vertex count, index count and index
        // hash, then the count and numbers of the triangles to drop.
        using (Stream stream = typeof(BlueSandChestStrap).Assembly.GetManifestResourceStream(source.name))
        using (var reader = new BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(); uint hash = reader.ReadUInt32();
            // Any mismatch returns null, so triangles are never removed from a mesh other than the
            // expected one.
            if (!source.isReadable || source.vertexCount != vertexCount || source.subMeshCount != 1 ||
                source.GetIndexCount(0) != indexCount) return null;
            int[] original = source.GetTriangles(0);
            uint observed = 2166136261;
            // FNV-1a hash over every index in order, compared with the stored value.
            foreach (int index in original) observed = (observed ^ (uint)index) * 16777619;
            if (observed != hash) return null;
            int count = reader.ReadInt32();
            var stripped = new HashSet<int>();
            for (int n = 0; n < count; n++) stripped.Add(reader.ReadInt32());
            var indices = new List<int>(original.Length - count * 3);
            // Triangle number is the index position divided by 3, e.g. indices 9 to 11 form
            // triangle 3 and are kept unless 3 is listed.
            for (int t = 0; t < original.Length; t += 3)
                if (!stripped.Contains(t / 3))
                {
                    indices.Add(original[t]);
                    indices.Add(original[t + 1]);
                    indices.Add(original[t + 2]);
                }
            // The copy is edited so the shared source mesh stays unchanged and remains the cache
            // key.
            Mesh result = UnityEngine.Object.Instantiate(source);
            result.name = source.name + "_Strapless";
            result.SetTriangles(indices, 0, false);
            return result;
        }
    }
}
