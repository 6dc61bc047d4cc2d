/*
 * Re-skins one custom helmet. Harmony postfixes on SideLoader cloning, item-visual wake-up, slot
 * positioning and armor-visual application all lead to Apply, which finds renderers still using
 * the donor helm meshes and swaps in the bundled equipped or dropped model with steel and cloth
 * materials. The meshes, materials and textures are built once, on first need, and then shared
 * through static fields by every copy, so InstallHelm must run first to set the logger and steel
 * textures. Prefixes on both icon lookups return a bundled sprite for the item ID, and a reclaim
 * postfix clears the head-bone root that Apply set.
 */
using System;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class MarshHelm
{
    /// <summary>
    /// Item ID of the helmet, matched either against Item.ItemID or against the ID that
    /// GetItemIDFromName returns.
    /// </summary>
    private const int Id = -938571;
    /// <summary>
    /// Bone index used in the donor's bind poses and in renderer bone arrays; Apply requires both
    /// arrays to be longer than this.
    /// </summary>
    private const int Head = 18;
    private const string Donor = "mdl_cha_blueSandHelm";
    private static ManualLogSource log;
    private static Texture2D steel, surface, normal;
    private static Mesh equipped, dropped;
    private static Material metal;
    private static Material fabric;
    private static Sprite portrait;
    /// <summary>
    /// Bounds of the equipped helm in the Head bone's bind space, padded by 0.12 in ReadMesh and
    /// assigned as localBounds when that bone becomes the root.
    /// </summary>
    private static Bounds headBounds;
    /// <summary>
    /// Visual hooks are postfixes at Priority.Last so they see the visuals after other postfixes
    /// have run; icon hooks are prefixes at Priority.First so they can cut the lookup short.
    /// </summary>
    internal static void InstallHelm(ManualLogSource logger, Harmony harmony)
    {
        log = logger;
        steel = Texture("Steel", false);
        surface = Texture("Surface", false);
        normal = Texture("Normal", true);
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("SideLoader.CustomItemVisuals"),
            "CloneAndSetVisuals"), null, Hook("Clone"));
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"), null, Hook("Refresh"));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", Type.EmptyTypes), null,
            Hook("Position"));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new Type[] { typeof(Item) }),
            null, Hook("Position"));
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), "ApplyToCharacterVisuals"), null,
            Hook("Refresh"));
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), "SkinnedMeshLateSettings"), null,
            Hook("Refresh"));
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), "ReclaimVisuals"), null,
            Hook("Release"));
        var icon = Texture("SalletIcon", false);
        // Whole-texture sprite with a centred pivot and 100 pixels per unit.
        portrait = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(.5f, .5f), 100f, 0,
            SpriteMeshType.FullRect);
        portrait.name = "Marsh Mercenary Helm";
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new Type[] { typeof(Item) }),
            new HarmonyMethod(typeof(MarshHelm), "ItemIcon") { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new Type[] { typeof(int) }),
            new HarmonyMethod(typeof(MarshHelm), "IdIcon") { priority = Priority.First });
    }

    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(MarshHelm), name) { priority = Priority.Last };
    }

    /// <summary>
    /// Returning false skips the game's lookup and keeps the bundled sprite; any other ID, or a
    /// destroyed portrait, falls through to the original.
    /// </summary>
    private static bool IdIcon(int __0, ref Sprite __result)
    {
        if (__0 != Id || !portrait) return true;
        __result = portrait;
        return false;
    }
    private static bool ItemIcon(Item __0, ref Sprite __result)
    {
        // A null item returns true and is left to the original lookup.
        return !__0 || IdIcon(__0.ItemID, ref __result);
    }

    private static void Clone(Item __0, GameObject __1, GameObject __result)
    {
        // Skips when the returned object is the source itself, so only a distinct clone is renamed
        // and reskinned.
        if (!__0 || __0.ItemID != Id || !__result || __result == __1) return;
        // The name starts with the ID and keeps the clone's suffix, e.g. a name containing _e_v
        // becomes -938571_MarshHelm_e_v.
        __result.name = Id + "_MarshHelm" + (__result.name.Contains("_e_v") ? "_e_v" : "_v");
        Apply(__result);
    }
    private static void Position(VisualSlot __instance)
    {
        // Both PositionVisuals overloads land here, so the current visual is re-applied after each
        // repositioning.
        if (__instance.CurrentVisual) Refresh(__instance.CurrentVisual);
    }
    private static void Refresh(ItemVisual __instance)
    {
        if (__instance && __instance.GetItemIDFromName() == Id)
            Apply(__instance.gameObject);
    }
    private static void Release(ArmorVisuals __instance)
    {
        // Nothing to undo when the equipped mesh was never built.
        if (__instance.GetItemIDFromName() != Id || !equipped) return;
        // Includes inactive children; only renderers wearing the shared equipped mesh lose the
        // root bone that Apply gave them.
        foreach (var renderer in __instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.sharedMesh == equipped) renderer.rootBone = null;
    }
    /// <summary>
    /// Loads the manifest resource of that exact name into a mipmapped RGBA32 texture; linear is
    /// true for data maps such as normals.
    /// </summary>
    private static Texture2D Texture(string name, bool linear)
    {
        var result = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        { name = "Marsh Mercenary Helm " + name, anisoLevel = 4 };
        using (Stream stream = typeof(MarshHelm).Assembly.GetManifestResourceStream(name))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // The third argument makes the texture non-readable after upload; a failed decode
            // throws with the resource name.
            if (!ImageConversion.LoadImage(result, memory.ToArray(), true))
                throw new InvalidDataException(name);
        }
        return result;
    }
    /// <summary>
    /// Builds the steel material once from the first donor material and afterwards returns that
    /// instance whatever is passed; Apply compares against metal to spot converted renderers.
    /// </summary>
    private static Material Finish(Material original)
    {
        if (metal) return metal;
        metal = new Material(original) { name = "Marsh Mercenary Helm black steel" };
        metal.SetTexture("_MainTex", steel);
        metal.SetTexture("_GenTex", surface);
        metal.SetTexture("_NormTex", normal);
        if (metal.HasProperty("_EmissionTex"))
            metal.SetTexture("_EmissionTex", Texture2D.blackTexture);
        return metal;
    }
    /// <summary>
    /// The array order matches ReadMesh's submeshes: steel for submesh 0 (opaque) and cloth for
    /// submesh 1 (transparent). Both materials are cached, but each call makes a new array.
    /// </summary>
    private static Material[] Finishes(Material donor)
    {
        Material first = Finish(donor);
        if (!fabric)
        {
            fabric = new Material(donor) { name = "Marsh Mercenary Helm charcoal bandana" };
            fabric.SetTexture("_MainTex", Texture("ClothAlbedo", false));
            // Unlike the steel's surface map, the cloth surface map loads as linear.
            fabric.SetTexture("_GenTex", Texture("ClothSurface", true));
            fabric.SetTexture("_NormTex", Texture("ClothNormal", true));
            if (fabric.HasProperty("_EmissionTex"))
                fabric.SetTexture("_EmissionTex", Texture2D.blackTexture);
            foreach (string keyword in new[] { "_DETAIL", "_DETAIL_ALBEDO", "_DETAIL_TEXTURED" })
                fabric.DisableKeyword(keyword);
            fabric.EnableKeyword("_NORMALMAP");
            fabric.EnableKeyword("_SPECGLOSSMAP");
            fabric.SetFloat("_SpecBoost", 0f);
            fabric.SetFloat("_GlossMin", 0f);
            fabric.SetFloat("_SmoothMin", 0f);
        }
        return new[] { first, fabric };
    }

    /// <summary>
    /// Running Apply again on a converted object changes nothing further, because converted
    /// renderers still pass the mesh test but already hold metal and the equipped mesh.
    /// </summary>
    private static void Apply(GameObject obj)
    {
        var visuals = obj.GetComponent<ArmorVisuals>();
        if (visuals)
        {
            visuals.HideHair = true;
            visuals.HideFace = false;
        }
        foreach (var smr in obj.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var m = smr.sharedMesh;
            if (!m || !smr.sharedMaterial) continue;
            // Only renderers on the donor mesh or on the already built equipped mesh go on; every
            // other renderer on the object is left alone.
            if (m != equipped && m.name != Donor) continue;
            // The equipped mesh is built from the first donor that passes the check, reusing its
            // bind poses so the helm skins to the same skeleton.
            if (!equipped)
            {
                var poses = m.bindposes;
                // A donor whose Head bind pose does not hold the expected value is skipped with a
                // warning; equipped stays null, so the next donor is tried.
                if (poses.Length <= Head || Mathf.Abs(poses[Head].m13 - -1.6727635f) > .01f)
                { log.LogWarning("Unknown Blue Sand Helmet bind pose"); continue; }
                equipped = ReadMesh(poses);
            }
            if (smr.sharedMaterial != metal) smr.sharedMaterials = Finishes(smr.sharedMaterial);
            if (m != equipped) smr.sharedMesh = equipped;
            var bones = smr.bones;
            // With a usable Head bone the renderer is rooted on it, given the head-space bounds,
            // kept updating off-screen and excluded from dynamic occlusion; otherwise the mesh's
            // own bounds are used.
            if (bones != null && bones.Length > Head && bones[Head])
            {
                smr.quality = SkinQuality.Bone4;
                smr.rootBone = bones[Head];
                smr.localBounds = headBounds;
                smr.updateWhenOffscreen = true;
                smr.allowOcclusionWhenDynamic = false;
            }
            else smr.localBounds = equipped.bounds;
        }
        foreach (var filter in obj.GetComponentsInChildren<MeshFilter>(true))
        {
            var m = filter.sharedMesh;
            // Dropped items go through the same swap for the donor's world mesh on a MeshFilter
            // and MeshRenderer pair.
            if (!m || (m != dropped && m.name != "mdl_cha_blueSandHelmWorld")) continue;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.sharedMaterial) continue;
            // Built without poses, so ReadMesh shifts the vertices instead of skinning them.
            if (!dropped) dropped = ReadMesh(null);
            if (renderer.sharedMaterial != metal) renderer.sharedMaterials = Finishes(renderer.sharedMaterial);
            filter.sharedMesh = dropped;
        }
    }

    /// <summary>
    /// Puts the heavier index/weight pair first; on equal weights the order is kept.
    /// </summary>
    private static void SortPair(ref int a, ref int aw, ref int b, ref int bw)
    {
        if (aw >= bw) return;
        int t = a; a = b; b = t; t = aw; aw = bw; bw = t;
    }
    private static void FitScarf(Vector3[] p, Vector3[] n, BoneWeight[] weights)
    {
        using (Stream stream = typeof(MarshHelm).Assembly.GetManifestResourceStream("ScarfTuck"))
        using (var reader = new BinaryReader(stream))
        {
            // Each entry holds a UInt16 vertex index, a position, a normal and two weight bytes,
            // and it overwrites that vertex from SalletMesh.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int vertex = reader.ReadUInt16();
                p[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                n[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // Bones 16, 17 and Head share each vertex: the first byte is bone 16's weight, the
                // second Head's, and bone 17 gets the rest of 255. Three compare-swaps sort by
                // falling weight, e.g. 40 and 200 give 17 a weight of 15 and the order Head 200,
                // 16 40, 17 15.
                int i0 = 16, i1 = 17, i2 = Head;
                int w0 = reader.ReadByte(), w2 = reader.ReadByte(), w1 = 255 - w0 - w2;
                SortPair(ref i0, ref w0, ref i1, ref w1);
                SortPair(ref i1, ref w1, ref i2, ref w2);
                SortPair(ref i0, ref w0, ref i1, ref w1);
                weights[vertex] = new BoneWeight
                {
                    boneIndex0 = i0, weight0 = w0 / 255f,
                    boneIndex1 = i1, weight1 = w1 / 255f,
                    boneIndex2 = i2, weight2 = w2 / 255f,
                };
            }
            // Leftover bytes mean the layout did not match, so loading fails.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Marsh Mercenary Helm scarf");
        }
    }
    /// <summary>
    /// With poses it builds the skinned equipped helm; with null it builds the static dropped one.
    /// </summary>
    private static Mesh ReadMesh(Matrix4x4[] poses)
    {
        bool equippedHelm = poses != null;
        using (Stream stream = typeof(MarshHelm).Assembly.GetManifestResourceStream("SalletMesh"))
        using (var reader = new BinaryReader(stream))
        {
            // Layout: vertex count, then position, normal and UV floats per vertex, then the
            // opaque and transparent index lists, each preceded by its length.
            int vertexCount = reader.ReadInt32();
            var p = new Vector3[vertexCount];
            var n = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            var weights = equippedHelm ? new BoneWeight[vertexCount] : null;
            for (int i = 0; i < vertexCount; i++)
            {
                p[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                n[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Equipped vertices are bound wholly to Head until FitScarf reweights the scarf;
                // dropped vertices get a fixed offset instead.
                if (equippedHelm)
                    weights[i] = new BoneWeight { boneIndex0 = Head, weight0 = 1f };
                else
                    p[i] -= new Vector3(0f, 1.621f, 0.025f);
            }
            int[] opaque = new int[reader.ReadInt32()];
            for (int i = 0; i < opaque.Length; i++) opaque[i] = reader.ReadInt32();
            int[] transparent = new int[reader.ReadInt32()];
            for (int i = 0; i < transparent.Length; i++) transparent[i] = reader.ReadInt32();
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Marsh Mercenary Helm mesh");
            if (equippedHelm)
            {
                // The scarf is fitted before the bounds are taken, so its moved vertices lie
                // inside headBounds.
                FitScarf(p, n, weights);
                for (int i = 0; i < vertexCount; i++)
                {
                    // Mapping through the Head bind pose puts the bounds in that bone's space, to
                    // match rootBone = bones[Head] in Apply.
                    Vector3 q = poses[Head].MultiplyPoint3x4(p[i]);
                    if (i == 0) headBounds = new Bounds(q, Vector3.zero);
                    else headBounds.Encapsulate(q);
                }
            }
            var result = new Mesh
            {
                name = equippedHelm ? "Marsh Mercenary Helm equipped" : "Marsh Mercenary Helm world",
                vertices = p, normals = n, uv = uv, subMeshCount = 2
            };
            // Bounds are not computed per submesh here because RecalculateBounds runs once below.
            result.SetTriangles(opaque, 0, false);
            result.SetTriangles(transparent, 1, false);
            if (equippedHelm)
            {
                headBounds.Expand(.12f);
                result.bindposes = poses;
                result.boneWeights = weights;
            }
            // These mesh-space bounds are used where a renderer has no usable Head bone; tangents
            // come from the normals and UVs just set.
            result.RecalculateBounds();
            result.RecalculateTangents();
            log.LogInfo("Prepared " + result.name + " with " + vertexCount + " vertices");
            return result;
        }
    }
}
