/*
 * Checks what loading the plug-in leaves behind: nothing logged during the load, a config file
 * that still has a SeededWorlds entry, and exactly the expected game methods patched. The list is
 * sorted ordinally, so a name that appears twice stands for two distinct patched methods that
 * share that name.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SideLoader;
using Xunit;

public class LoadTests
{
    [Fact]
    public void AwakeBindsTheConfigAndPatchesEveryGameMethodQuietly()
    {
        // Drops whatever earlier tests logged; the load output itself was captured once, into
        // LoadLog, by Plugin's static constructor.
        Plugin.Log();
        Assert.Equal("", Plugin.LoadLog);
        Assert.Contains("SeededWorlds = ", File.ReadAllText(Plugin.ConfigPath));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Equal(new[] {
            "ArmorVisuals.ApplyToCharacterVisuals", "ArmorVisuals.ReclaimVisuals", "ArmorVisuals.SkinnedMeshLateSettings",
            "CustomItemVisuals.CloneAndSetVisuals", "Item.GetBuyValue", "ItemVisual.Awake", "Merchant.OnReceiveConfirmStartShopping",
            "MerchantPouch.RefreshInventory", "ResourcesPrefabManager.GetItemIcon", "ResourcesPrefabManager.GetItemIcon",
            "SL_Armor.ApplyToItem", "StatusEffectManager.AddStatusEffect", "StatusEffectManager.AddStatusEffectBuildUp",
            "VisualSlot.PositionVisuals", "VisualSlot.PositionVisuals" }, patched.OrderBy(n => n, System.StringComparer.Ordinal));
        // The helmet and the armour both follow SideLoader's visual cloning.
        Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(CustomItemVisuals), "CloneAndSetVisuals")).Postfixes.Count);
    }
}
