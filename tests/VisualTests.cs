/*
 * Tests the visual patches that turn cloned Blue Sand visuals into the set's look. Cloning a base
 * visual for a set piece renames it after the item ID. Each renderer then gets a private material
 * with the MercenaryFlecktarn main texture and a black emission texture. For the armour, meshes
 * are swapped for strapless copies, while boots keep theirs. The source prefab must stay
 * untouched, a mesh that does not fit the mask and clones that cannot be painted are reported, and
 * positioning repaints only the armour and boots.
 */
using System.Linq;
using SideLoader;
using UnityEngine;
using Xunit;
using static Plugin;

public class VisualTests
{
    /// <summary>A base armour visual as the game has it: equipped and dropped meshes with the strap.</summary>
    private static GameObject BaseArmor(Mesh mesh, Material material)
    {
        var visual = Make<ArmorVisuals>("3100080_BlueSandArmor").gameObject;
        var equipped = Make<SkinnedMeshRenderer>("Body", visual);
        equipped.sharedMesh = mesh;
        // The second body material is leather, which the repaint must leave in its slot.
        equipped.sharedMaterials = new[] { material, new Material(material) { name = "mat_cha_leather" } };
        var dropped = Make<MeshFilter>("World", visual);
        // The dropped mesh has the same four vertices and strap triangles, so it also gets a
        // strapless copy.
        dropped.sharedMesh = StrapMesh("mdl_cha_blueSandArmorWorld", 4);
        dropped.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        return visual;
    }

    private static Mesh StrapMesh(string name, int vertices)
    {
        // Four vertices and three triangles, (0,1,2), (0,2,3) and (0,3,1); the strapless result
        // keeps the first and third.
        var mesh = new Mesh { name = name, vertices = new Vector3[vertices] };
        mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1 }, 0, false);
        return mesh;
    }

    [Fact]
    public void CloningTheArmourRepaintsItAndRemovesTheStrap()
    {
        Log();
        var material = BlueSand("mat_cha_blueSandArmor_v2");
        var mesh = StrapMesh("mdl_cha_blueSandArmor", 4);
        var source = BaseArmor(mesh, material);
        // The clone is named with the item ID plus _MarshMercenarySet, and both renderers receive
        // a material, which gives the logged count of 2.
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938570), source);
        Assert.Equal("-938570_MarshMercenarySet", clone.name);
        Assert.Equal("[Info   :Marsh Mercenary Set] Assigned 2 private Marsh Mercenary Set material(s) to item -938570 on -938570_MarshMercenarySet\n", Log());
        var renderers = clone.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            var painted = renderer.sharedMaterials[0];
            Assert.Equal("mat_cha_MarshMercenarySet", painted.name);
            Assert.Equal("MercenaryFlecktarn", painted.GetTexture("_MainTex").name);
            Assert.Same(Texture2D.blackTexture, painted.GetTexture("_EmissionTex"));
        }
        Assert.Equal("mat_cha_leather", renderers[0].sharedMaterials[1].name);
        var strapless = ((SkinnedMeshRenderer)renderers[0]).sharedMesh;
        Assert.Equal("mdl_cha_blueSandArmor_Strapless", strapless.name);
        // Nine indices drop to six, because the triangle (0,2,3) has been removed.
        Assert.Equal(new[] { 0, 1, 2, 0, 3, 1 }, strapless.GetTriangles(0));
        Assert.Equal("mdl_cha_blueSandArmorWorld_Strapless", clone.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.name);
        // The source prefab keeps its materials and meshes.
        Assert.All(source.GetComponentsInChildren<Renderer>(true), r => Assert.Same(material, r.sharedMaterials[0]));
        Assert.Same(mesh, source.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
        // The source mesh still has all nine indices, so the strap was cut from a copy.
        Assert.Equal(9, mesh.GetTriangles(0).Length);
    }

    [Fact]
    public void CloningTheBootsRepaintsWithoutTouchingMeshes()
    {
        var mesh = StrapMesh("mdl_cha_blueSandArmor", 4);
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938572), BaseArmor(mesh, BlueSand()));
        Assert.Equal("-938572_MarshMercenarySet", clone.name);
        Assert.Equal("mat_cha_MarshMercenarySet", clone.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0].name);
        Assert.Same(mesh, clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
    }

    [Fact]
    public void AMeshTheMaskDoesNotMatchIsLeftWithOneWarning()
    {
        Log();
        // Five vertices do not fit the mask, so the mesh is kept; cloning twice still logs the
        // mismatch only once.
        var mesh = StrapMesh("mdl_cha_blueSandArmor", 5);
        var source = BaseArmor(mesh, BlueSand());
        CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938570), source);
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938570), source);
        Assert.Same(mesh, clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
        Assert.Single(Log().Split('\n'), l => l.Contains("Chest strap mask did not match mdl_cha_blueSandArmor"));
    }

    [Fact]
    public void ClonesThatCannotBePaintedAreReported()
    {
        Log();
        // A material with a name other than Blue Sand still yields a clone, but a warning is
        // logged.
        var bare = BaseArmor(StrapMesh("mdl_cha_blueSandArmor", 4), new Material(Shader.Find("Custom/Main")) { name = "mat_cha_other" });
        CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938570), bare);
        Assert.Contains("[Warning:Marsh Mercenary Set] No Blue Sand material found on -938570_MarshMercenarySet", Log());

        // The object carries only a MeshRenderer; cloning it logs the pool error and leaves the
        // Blue Sand material as it was.
        var noVisual = Make<MeshRenderer>("3100082_BlueSandBoots").gameObject;
        noVisual.GetComponent<MeshRenderer>().sharedMaterials = new[] { BlueSand() };
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938572), noVisual);
        Assert.Equal("[Error  :Marsh Mercenary Set] Could not assign the Marsh Mercenary Set model to its own visual pool.\n", Log());
        Assert.Equal("mat_cha_blueSandArmor", clone.GetComponent<MeshRenderer>().sharedMaterials[0].name);
    }

    [Fact]
    public void PositioningRepaintsOnlyTheArmourAndBoots()
    {
        // The armour and boots are repainted when positioned, while the helmet and a base piece
        // keep Blue Sand; none of the four writes to the log.
        foreach (var (id, repainted) in new[] { (-938570, true), (-938572, true), (-938571, false), (3100080, false) })
        {
            var visual = Make<ItemVisual>(id + "_Visual");
            var renderer = Make<MeshRenderer>("Body", visual.gameObject);
            renderer.sharedMaterials = new[] { BlueSand() };
            var slot = Make<VisualSlot>("Slot");
            slot.CurrentVisual = visual;
            Log();
            slot.PositionVisuals(MakeItem(id));
            Assert.Equal(repainted ? "mat_cha_MarshMercenarySet" : "mat_cha_blueSandArmor", renderer.sharedMaterials[0].name);
            Assert.Equal("", Log());
        }
    }
}
