/*
 * Tests the plug-in's helmet handling through the stubbed game and SideLoader. Each test builds a
 * Blue Sand helmet visual with BaseHelm and passes it through
 * CustomItemVisuals.CloneAndSetVisuals, Object.Instantiate or the game's visual methods. It then
 * checks the resulting meshes, materials, bones, bounds, icons and log lines. Make, MakeItem and
 * Log come from the static import of Plugin. The test names set the order in which the built
 * models are first seen: A logs the dropped model being prepared, B logs only the worn one, and C
 * to E expect no preparing at all.
 */
using System.Collections.Generic;
using System.Linq;
using SideLoader;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Plugin;

/// <summary>
/// The helmet's models are built once per process, so these tests run in name order: the unknown
/// bind pose is only reported before the first build.
/// </summary>
[TestCaseOrderer("ByName", "MarshMercenarySet.Tests")]
public class HelmTests
{
    /// <summary>The head bone's height in the helmet's bind pose, which the plug-in checks.</summary>
    private const float HeadY = -1.6727635f;

    /// <summary>A helmet visual as the game has it, with its head bind pose and bones.</summary>
    private static GameObject BaseHelm(string name, float headY)
    {
        // HideFace starts true so that test B can show the clone turning it off.
        var visual = Make<ArmorVisuals>(name);
        visual.HideFace = true;
        // Nineteen poses so that index 18, the head, exists; every other pose stays an all-zero
        // matrix, and only pose 18 is an identity with its height in m13.
        var poses = new Matrix4x4[19];
        poses[18] = new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m13 = headY };
        // The worn model: a skinned renderer with the bind poses, one base material and one bone
        // per pose, on a child of the visual.
        var worn = Make<SkinnedMeshRenderer>("Helm", visual.gameObject);
        worn.sharedMesh = new Mesh { name = "mdl_cha_blueSandHelm", bindposes = poses };
        worn.sharedMaterials = new[] { BlueSand("mat_cha_blueSandHelm") };
        // Nineteen fresh bones, one per bind pose, so that bones[18] is the head bone that test B
        // expects as rootBone.
        worn.bones = Enumerable.Range(0, 19).Select(i => new GameObject("Bone" + i).transform).ToArray();
        // The dropped model is a plain MeshFilter and MeshRenderer pair with no bind pose, which
        // test A relies on to see it prepared even when the head pose is unknown.
        var dropped = Make<MeshFilter>("World", visual.gameObject);
        dropped.sharedMesh = new Mesh { name = "mdl_cha_blueSandHelmWorld" };
        dropped.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { BlueSand("mat_cha_blueSandHelm") };
        return visual.gameObject;
    }

    /// <summary>
    /// The usual worn clone: item -938571 with a base named without the "_e" part, which test B
    /// shows comes out as "-938571_MarshHelm_v".
    /// </summary>
    private static GameObject WornHelm() { return CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938571), BaseHelm("3100081_BlueSandHelm", HeadY)); }

    [Fact]
    public void A_ADonorWithAnotherHeadPoseIsLeftBeforeTheHelmIsBuilt()
    {
        // Called before the clone so that the log read after it holds only what the clone wrote.
        Log();
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938571), BaseHelm("3100081_BlueSandHelm", 0f));
        var log = Log();
        Assert.Contains("[Warning:Marsh Mercenary Set] Unknown Blue Sand Helmet bind pose", log);
        // The worn mesh keeps its base name, so a head pose of 0 instead of HeadY leaves the worn
        // model unchanged.
        Assert.Equal("mdl_cha_blueSandHelm", clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh.name);
        // The dropped model needs no bind pose.
        Assert.Contains("Prepared Marsh Mercenary Helm world with 4 vertices", log);
    }

    [Fact]
    public void B_CloningTheHelmetReskinsItOnce()
    {
        // The "_e_v" ending of the base name is carried into the clone's name below.
        var source = BaseHelm("3100081_BlueSandHelm_e_v", HeadY);
        var clone = CustomItemVisuals.CloneAndSetVisuals(MakeItem(-938571), source);
        Assert.Equal("-938571_MarshHelm_e_v", clone.name);
        var visuals = clone.GetComponent<ArmorVisuals>();
        Assert.True(visuals.HideHair);
        // HideFace was true on the base and must be false on the clone, while HideHair is turned
        // on.
        Assert.False(visuals.HideFace);
        var worn = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        var helm = worn.sharedMesh;
        Assert.Equal("Marsh Mercenary Helm equipped", helm.name);
        // Two submeshes over the four vertices: triangles 0, 1, 2 and 0, 2, 3 split one quad along
        // the edge from vertex 0 to vertex 2, one submesh per material listed below.
        Assert.Equal(new[] { 0, 1, 2 }, helm.GetTriangles(0));
        Assert.Equal(new[] { 0, 2, 3 }, helm.GetTriangles(1));
        // The very same bind pose array as the base mesh, so the head pose of -1.6727635 is reused
        // rather than copied.
        Assert.Same(source.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh.bindposes, helm.bindposes);
        var scarf = helm.boneWeights[3];
        // Vertex 3 is weighted to bones 18, 16 and 17 at 200, 40 and 15 out of 255, which add up
        // to 255/255, that is 1.
        Assert.Equal((18, 200 / 255f, 16, 40 / 255f, 17, 15 / 255f), (scarf.boneIndex0, scarf.weight0, scarf.boneIndex1, scarf.weight1, scarf.boneIndex2, scarf.weight2));
        Assert.Equal(new[] { "Marsh Mercenary Helm black steel", "Marsh Mercenary Helm charcoal bandana" }, worn.sharedMaterials.Select(m => m.name));
        // The root bone is the head bone, index 18 of the clone's bone list.
        Assert.Same(worn.bones[18], worn.rootBone);
        Assert.Equal(SkinQuality.Bone4, worn.quality);
        Assert.True(worn.updateWhenOffscreen);
        Assert.False(worn.allowOcclusionWhenDynamic);
        // Head-space bounds: the model's heights less the head's, padded by 0.12.
        Assert.Equal(-0.0228f, worn.localBounds.center.y, 3);
        Assert.Equal(0.11f, worn.localBounds.extents.x, 3);
        var world = clone.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
        Assert.Equal("Marsh Mercenary Helm world", world.name);
        // The dropped model's first vertex height is 1.6 - 1.621 = -0.021, checked to 4 decimals.
        Assert.Equal(1.6f - 1.621f, world.vertices[0].y, 4);
        // Only the worn model is reported here; the dropped one was already reported in test A.
        Assert.Equal("[Info   :Marsh Mercenary Set] Prepared Marsh Mercenary Helm equipped with 4 vertices\n", Log());

        // A base named without "_e" gives a clone name without it.
        Assert.Equal("-938571_MarshHelm_v", WornHelm().name);
        // A second clone writes nothing to the log, so the worn model is not prepared again.
        Assert.Equal("", Log());
    }

    [Fact]
    public void C_ApplyingTheHelmetAgainChangesNothing()
    {
        var clone = WornHelm();
        var worn = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        // The mesh and both materials, kept to check below that applying the helmet again replaces
        // none of them.
        var before = (worn.sharedMesh, worn.sharedMaterials[0], worn.sharedMaterials[1]);
        Log();
        var slot = Make<VisualSlot>("Head");
        slot.CurrentVisual = clone.GetComponent<ArmorVisuals>();
        // Both calls have empty bodies in the game stub, so any change here could only come from
        // the plug-in; the test expects none.
        slot.PositionVisuals();
        slot.CurrentVisual.GetComponent<ArmorVisuals>().ApplyToCharacterVisuals();
        Assert.Equal(before, (worn.sharedMesh, worn.sharedMaterials[0], worn.sharedMaterials[1]));
        Assert.Equal("", Log());

        // A helmet visual that wakes up already named for the helmet is reskinned too.
        var woken = Object.Instantiate(BaseHelm("-938571_MarshHelm_v", HeadY));
        // Instantiate calls Awake on each copied component. ArmorVisuals declares none, so
        // ItemVisual's private Awake runs, and the copy must end up with the very mesh that
        // earlier clones got.
        Assert.Same(worn.sharedMesh, woken.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
    }

    [Fact]
    public void D_ReclaimingTheHelmetReleasesTheHeadBone()
    {
        var clone = WornHelm();
        var worn = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        // The reskinned clone has the head bone as its root bone.
        Assert.NotNull(worn.rootBone);
        clone.GetComponent<ArmorVisuals>().ReclaimVisuals();
        // ReclaimVisuals has an empty body in the game stub, so clearing the root bone must come
        // from the plug-in.
        Assert.Null(worn.rootBone);
    }

    [Fact]
    public void E_BothIconLookupsGiveTheHelmetsSprite()
    {
        Log();
        var icons = ResourcesPrefabManager.Instance;
        // The helmet's sprite is found by item ID; its texture is 4 pixels wide.
        var sprite = icons.GetItemIcon(-938571);
        Assert.Equal("Marsh Mercenary Helm", sprite.name);
        Assert.Equal(4, sprite.texture.width);
        // The lookup by item must return the same sprite object as the lookup by ID, so the sprite
        // is made once and reused.
        Assert.Same(sprite, icons.GetItemIcon(MakeItem(-938571)));
        var other = MakeItem(3100081);
        other.ItemIcon = Sprite.Create(null, default, default, 100f, 0, SpriteMeshType.FullRect);
        // An item with an icon of its own keeps it.
        Assert.Same(other.ItemIcon, icons.GetItemIcon(other));
        // A null item and the ID -1 give null, just as the game stub's own bodies do.
        Assert.Null(icons.GetItemIcon(null));
        Assert.Null(icons.GetItemIcon(-1));
    }
}

public sealed class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Sorting by method name runs A_ to E_ in the order that the comments on HelmTests rely on.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase { return testCases.OrderBy(c => c.TestMethod.Method.Name); }
}
