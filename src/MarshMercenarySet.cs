/*
 * Adds a recoloured armour set to the game and gives the Monsoon blacksmith stock of it. Awake
 * registers Harmony hooks that repaint the chest and boot models, seed and restock the smith's
 * pouch, and fix the set's buy prices. Other hooks copy each piece's stats from a base prefab with
 * small bonuses, and scale or block poison effects according to how many pieces are worn. The
 * seeded-world record is shared between startup and the shop hooks through a config entry, so a
 * world gets its first stock only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

[BepInPlugin(PluginId, "Marsh Mercenary Set", "1.0.0")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class MarshMercenarySet : BaseUnityPlugin {
    private const string PluginId = "ralnelin.marshmercenaryset";
    private const int ArmorId = -938570;
    private const int HelmetId = -938571;
    private const int BootsId = -938572;
    /// <summary>
    /// Matched as a case-insensitive prefix, so numbered or suffixed variants of the material are
    /// repainted too.
    /// </summary>
    private const string MaterialName = "mat_cha_blueSandArmor";
    private const string BlacksmithUid = "3Rx_R0XDLUmYaNWm66SVCQ";
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EmissionTex = Shader.PropertyToID("_EmissionTex");
    /// <summary>
    /// Parallel to prices: index 0 is the armour at 900, index 1 the helmet at 350 and index 2 the
    /// boots at 250.
    /// </summary>
    private static readonly int[] ids = { ArmorId, HelmetId, BootsId };
    private static readonly int[] prices = { 900, 350, 250 };
    private static Texture2D albedo;
    private static Texture2D emission;
    private static ManualLogSource log;
    /// <summary>
    /// Stores comma-separated keys of the form world/itemId; seededWorlds is the in-memory copy
    /// that is edited and written back.
    /// </summary>
    private static ConfigEntry<string> seeded;
    private static HashSet<string> seededWorlds;

    /// <summary>
    /// Install runs first, so stock, price, stat and poison hooks stay active even if the visual
    /// cloning method is missing and Awake returns early. The texture is loaded only once that
    /// method is found.
    /// </summary>
    private void Awake() {
        log = Logger;
        Install();
        MarshHelm.InstallHelm(Logger, new Harmony(PluginId));
        var visuals = AccessTools.TypeByName("SideLoader.CustomItemVisuals");
        var clone = AccessTools.Method(visuals, "CloneAndSetVisuals");
        if (clone == null) {
            Logger.LogError("Could not find SideLoader's visual cloning method.");
            return;
        }
        albedo = LoadTexture("MercenaryFlecktarn");
        emission = Texture2D.blackTexture;
        new Harmony(PluginId).Patch(clone, postfix: new HarmonyMethod(typeof(MarshMercenarySet), nameof(RecolorClone)));
    }

    /// <summary>
    /// The 2x2 size is only a placeholder: LoadImage resizes the texture to the decoded image, and
    /// passing true frees the CPU-side pixel copy after upload.
    /// </summary>
    private static Texture2D LoadTexture(string resource) {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = resource, anisoLevel = 4 };
        using var stream = typeof(MarshMercenarySet).Assembly.GetManifestResourceStream(resource);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        if (!texture.LoadImage(memory.ToArray(), true)) throw new InvalidDataException("Could not decode " + resource);
        return texture;
    }

    /// <summary>
    /// Postfix on SideLoader's visual clone. A result identical to the source object is skipped, so
    /// the shared source prefab is never repainted.
    /// </summary>
    private static void RecolorClone(Item __0, GameObject __1, GameObject __result) {
        if (!__0 || !__result || __result == __1) return;
        var id = __0.ItemID;
        if (id != ArmorId && id != BootsId) return;
        // For a name like X_BlueSandArmor(Clone), the suffix is BlueSandArmor(Clone), and the new
        // name becomes -938570_MarshMercenarySet. If there is no underscore, IndexOf gives -1 and
        // the whole name is kept.
        var suffix = __result.name.Substring(__result.name.IndexOf('_') + 1);
        __result.name = id.ToString(CultureInfo.InvariantCulture) + "_" + suffix.Replace("BlueSandArmor", "MarshMercenarySet").Replace("(Clone)", "");
        var visual = __result.GetComponent<ItemVisual>();
        // GetItemIDFromName must read the new ID back from the renamed object, otherwise the model
        // would not be pooled under this item.
        if (!visual || visual.GetItemIDFromName() != id) {
            log.LogError("Could not assign the Marsh Mercenary Set model to its own visual pool.");
            return;
        }
        Paint(__result, id, true);
    }

    /// <summary>
    /// Runs after PositionVisuals and repaints the armour or boots visual once it is in the slot.
    /// The helmet is left out here, as it is in RecolorClone.
    /// </summary>
    private static void Equip(VisualSlot __instance, Item __0) {
        if (!__0 || __0.ItemID == HelmetId || Array.IndexOf(ids, __0.ItemID) < 0 || !__instance.CurrentVisual) return;
        var visual = __instance.CurrentVisual;
        if (visual.GetItemIDFromName() == __0.ItemID) Paint(visual.gameObject, __0.ItemID, false);
    }

    /// <summary>
    /// Each matching material is replaced by a copy, so other items that share the base material
    /// keep their look. The materials array is assigned back because sharedMaterials returns a copy
    /// in Unity. Logging happens only on the first paint, so repaints on equip stay silent.
    /// </summary>
    private static void Paint(GameObject model, int id, bool initial) {
        var colored = 0;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
            if (id == ArmorId) BlueSandChestStrap.Apply(renderer, log);
            var shared = renderer.sharedMaterials;
            var changed = false;
            for (var i = 0; i < shared.Length; i++) {
                var source = shared[i];
                // The material needs both texture slots, otherwise it is left untouched.
                if (!source || !source.name.StartsWith(MaterialName, StringComparison.OrdinalIgnoreCase) || !source.HasProperty(MainTex) || !source.HasProperty(EmissionTex)) continue;
                var material = new Material(source) { name = "mat_cha_MarshMercenarySet" };
                material.SetTexture(MainTex, albedo);
                material.SetTexture(EmissionTex, emission);
                shared[i] = material;
                changed = true; colored++;
            }
            if (changed) renderer.sharedMaterials = shared;
        }
        if (!initial) return;
        if (colored == 0) log.LogWarning("No Blue Sand material found on " + model.name);
        else log.LogInfo("Assigned " + colored + " private Marsh Mercenary Set material(s) to item " + id + " on " + model.name);
    }

    private void Install() {
        seeded = Config.Bind("Stock", "SeededWorlds", "", "Worlds whose Monsoon blacksmith received initial Marsh Mercenary Set stock.");
        // Empty entries are dropped, so an empty config value gives an empty set. Keys are
        // compared exactly, with case sensitivity.
        seededWorlds = new HashSet<string>(seeded.Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        var harmony = new Harmony(PluginId);
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new[] {typeof(Item)}), postfix: Patch(nameof(Equip)));
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), nameof(MerchantPouch.RefreshInventory), new[] {typeof(Dropable)}), prefix: Patch(nameof(BeforeRestock)), postfix: Patch(nameof(AfterRestock)));
        harmony.Patch(AccessTools.Method(typeof(Merchant), nameof(Merchant.OnReceiveConfirmStartShopping), new[] {typeof(bool), typeof(Character)}), prefix: Patch(nameof(SeedShop)));
        harmony.Patch(AccessTools.Method(typeof(Item), "GetBuyValue", new[] {typeof(Character), typeof(Merchant), typeof(bool)}), postfix: Patch(nameof(SetPrice)));
        harmony.Patch(AccessTools.Method(typeof(SL_Armor), "ApplyToItem", new[] {typeof(Item)}), postfix: Patch(nameof(Improve)));
        harmony.Patch(AccessTools.Method(typeof(StatusEffectManager), "AddStatusEffectBuildUp", new[] {typeof(StatusEffect), typeof(float), typeof(Character)}), prefix: Patch(nameof(Buildup)));
        harmony.Patch(AccessTools.Method(typeof(StatusEffectManager), "AddStatusEffect", new[] {typeof(StatusEffect), typeof(Character), typeof(string[])}), prefix: Patch(nameof(Direct)));
    }
    /// <summary>
    /// Priority.Last makes these patches run after others on the same methods, so SetPrice's price
    /// and Buildup's scaling act on values that other patches have already adjusted.
    /// </summary>
    private static HarmonyMethod Patch(string name) { return new HarmonyMethod(typeof(MarshMercenarySet), name) { priority = Priority.Last }; }
    private static bool IsMonsoonBlacksmith(Merchant merchant) { return merchant && merchant.gameObject.scene.name == "Monsoon" && merchant.HolderUID == (UID)BlacksmithUid; }
    /// <summary>
    /// The restock decision is taken in the prefix, from the refresh time as it stood before
    /// RefreshInventory ran. It is true only for the host or an offline game, at the Monsoon
    /// blacksmith, once the refresh time has been reached.
    /// </summary>
    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out bool __state) { __state = !PhotonNetwork.isNonMasterClientInRoom && IsMonsoonBlacksmith(__instance.Merchant) && EnvironmentConditions.GameTime >= ___m_nextRefreshTime; }
    private static void AfterRestock(MerchantPouch __instance, bool __state) { if (__state) EnsureStock(__instance); }
    /// <summary>
    /// Checks both the pouch's item list and its direct children, ignoring items already pending
    /// destroy, so a freshly parented item still counts.
    /// </summary>
    private static bool HasStock(MerchantPouch pouch, int id) {
        if (pouch.GetItemsFromID(id).Exists(i => i && !i.IsPendingDestroy)) return true;
        foreach (Transform transform in pouch.transform) {
            Item item = transform.GetComponent<Item>();
            if (item && !item.IsPendingDestroy && item.ItemID == id) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns true when the item is already present, so callers can record it without creating a
    /// duplicate. Any exception is logged and returns false, which leaves the item unrecorded so it
    /// is retried later.
    /// </summary>
    private static bool StockOne(MerchantPouch pouch, int id) {
        try {
            if (HasStock(pouch, id)) return true;
            if (!ResourcesPrefabManager.Instance.GetItemPrefab(id)) { log.LogWarning("No registered prefab for smith stock " + id); return false; }
            var item = ItemManager.Instance.GenerateItemNetwork(id);
            if (!item) { log.LogWarning("Could not create smith stock " + id); return false; }
            item.ChangeParent(pouch.transform);
            // Any one of the three checks is enough to count the item as placed.
            var placed = item.ParentContainer == pouch || item.transform.parent == pouch.transform || HasStock(pouch, id);
            log.LogInfo("Monsoon blacksmith stock " + id + " placed=" + placed);
            return placed;
        } catch (Exception e) { log.LogWarning("Monsoon blacksmith stock " + id + ": " + e); return false; }
    }
    private static void EnsureStock(MerchantPouch pouch) { foreach (var id in ids) StockOne(pouch, id); }
    /// <summary>
    /// The first part of the condition is grouped by precedence as (world entry present &amp;&amp;
    /// not boots) || put(id). When the bare world key is in the set, armour and helmet are recorded
    /// without stocking, while boots still go through put. put is called only when that first part
    /// is false, and a key is added only when it succeeds. The config is written only when a new
    /// key was added.
    /// </summary>
    private static void RecordFirstStock(string world, Func<int, bool> put) {
        var changed = false;
        foreach (var id in ids) {
            var key = world + "/" + id;
            if (seededWorlds.Contains(key)) continue;
            if (seededWorlds.Contains(world) && id != BootsId || put(id)) changed |= seededWorlds.Add(key);
        }
        if (changed) seeded.Value = String.Join(",", seededWorlds);
    }
    /// <summary>
    /// Seeds only when the first argument is true and a character is given, only on the host, and
    /// only for the Monsoon blacksmith. The world host's UID serves as the world key.
    /// </summary>
    private static void SeedShop(Merchant __instance, bool __0, Character __1) {
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom || !IsMonsoonBlacksmith(__instance)) return;
        var pouch = __instance.MerchantPouch as MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (pouch && host) RecordFirstStock((string)host.UID, id => StockOne(pouch, id));
    }
    private static void SetPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result) {
        var index = Array.IndexOf(ids, __instance.ItemID);
        if (index < 0 || !IsMonsoonBlacksmith(__1)) return;
        // When the third argument is false and the buyer is the item's previous owner inside the
        // rebuy window, the game's own value is kept.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime && __instance.PreviousOwnerUID == (string)__0.UID) return;
        __result = prices[index];
    }
    /// <summary>
    /// Stats come from prefab 3100080 plus the index in ids: the armour reads 3100080, the helmet
    /// 3100081 and the boots 3100082.
    /// </summary>
    private static void Improve(Item __0) {
        var index = __0 ? Array.IndexOf(ids, __0.ItemID) : -1;
        if (index < 0) return;
        var source = ResourcesPrefabManager.Instance.GetItemPrefab(3100080 + index).GetComponent<EquipmentStats>();
        var target = __0.GetComponent<EquipmentStats>();
        if (!source || !target || source == target) return;
        foreach (var name in new[] {"m_damageProtection", "m_damageResistance"}) {
            var field = AccessTools.Field(typeof(EquipmentStats), name);
            // The array is cloned so the source prefab's array is never shared or changed. Only
            // non-zero entries gain 2, so no new damage types are added.
            var values = (float[])((float[])field.GetValue(source)).Clone();
            for (var i = 0; i < values.Length; i++) if (values[i] != 0) values[i] += 2;
            field.SetValue(target, values);
        }
        foreach (var name in new[] {"m_impactResistance","m_heatProtection","m_movementPenalty","m_staminaUsePenalty","m_manaUseModifier","m_rawWeight"}) {
            var field = AccessTools.Field(typeof(EquipmentStats), name);
            var value = (float)field.GetValue(source);
            // Impact and heat go up by 2, while the penalties, mana modifier and weight go down by
            // 2, only where the source value is non-zero. A movement penalty of 5, for example,
            // becomes 3.
            if (value != 0) field.SetValue(target, value + (name == "m_impactResistance" || name == "m_heatProtection" ? 2f : -2f));
        }
        var durability = AccessTools.Field(typeof(ItemStats), "m_baseMaxDurability");
        durability.SetValue(target, (int)durability.GetValue(source) + 2);
        // The real weight and real durability are synced to the new base values, otherwise they
        // would keep the values copied from before.
        AccessTools.Field(typeof(EquipmentStats), "m_realWeight").SetValue(target, AccessTools.Field(typeof(ItemStats), "m_rawWeight").GetValue(target));
        AccessTools.Field(typeof(EquipmentStats), "m_realDurability").SetValue(target, durability.GetValue(target));
        log.LogInfo("Marsh Mercenary Set stats applied for " + __0.ItemID + " from " + (3100080 + index));
    }
    /// <summary>
    /// Sums 25 for the helmet, 50 for the armour and 25 for the boots, giving 0, 25, 50, 75 or 100.
    /// Non-poison effects always get 0.
    /// </summary>
    private static int Resist(StatusEffect effect, Character c) {
        if (!effect || !c || !c.Inventory || !c.Inventory.Equipment) return 0;
        if (!IsPoison(effect.IdentifierName) && !IsPoison(effect.StatusName) && !IsPoison(effect.NameLocKey)) return 0;
        var equipment = c.Inventory.Equipment;
        var head = equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Head);
        var chest = equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Chest);
        var feet = equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Foot);
        return (head && head.ItemID == HelmetId ? 25 : 0) + (chest && chest.ItemID == ArmorId ? 50 : 0) + (feet && feet.ItemID == BootsId ? 25 : 0);
    }
    /// <summary>
    /// Build-ups of zero or less pass through unchanged. A full set (100) skips the original
    /// method. With armour and boots (75), a build-up of 20 becomes 20 × 0.25 = 5.
    /// </summary>
    private static bool Buildup(StatusEffect __0, ref float __1, Character ___m_character) {
        if (__1 <= 0) return true;
        var r = Resist(__0, ___m_character);
        if (r == 100) return false;
        __1 *= (100 - r) * 0.01f;
        return true;
    }
    /// <summary>
    /// Only the full set blocks a direct application; partial sets do not reduce it.
    /// </summary>
    private static bool Direct(StatusEffect __0, Character ___m_character) { return Resist(__0, ___m_character) < 100; }
    private static bool IsPoison(string name) {
        if (String.IsNullOrEmpty(name)) return false;
        // Spaces, underscores and hyphens are removed and the text is lowercased, so
        // Poison_Extreme matches poisonextreme.
        switch (name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant()) {
            case "statuseffectpoisonedhexname": case "statuseffectpoisonedhex2name":
            case "statuseffectfoodpoisonedhexname": case "statuseffectfoodpoisonedhex2name":
            case "foodpoisoned": case "hallowedmarshpoisonlvl1": case "hallowedmarshpoisonlvl2":
            case "statuseffecthallowedmarshpoisonlvl1name": case "statuseffecthallowedmarshpoisonlvl2name":
            case "poison": case "poisoned": case "poison2": case "poison3":
            case "extremepoison": case "poisonextreme": case "strongpoison": case "poisonstrong": return true;
            default: return false;
        }
    }
}
