/*
 * Checks the stat patch on SL_Armor.ApplyToItem and the two status-effect patches. Each set piece
 * takes its stats from a paired base piece in the prefab table, then has flat adjustments applied
 * and logs one info line; other items are left alone. PoisonTests equips pieces into head, chest
 * and foot slots. It shows poison build-up shrinking as more pieces are worn, and a direct
 * Poisoned effect being refused once all three are on.
 */
using HarmonyLib;
using SideLoader;
using Xunit;
using static Plugin;

public class StatsTests
{
    /// <summary>
    /// Reads a private EquipmentStats field, by reflection, from the item's component.
    /// </summary>
    private static object Get(Item item, string field) { return AccessTools.Field(typeof(EquipmentStats), field).GetValue(item.GetComponent<EquipmentStats>()); }

    /// <summary>
    /// Gives the protection and resistance arrays value as their first entry, sets every scalar
    /// stat to value, and sets base durability to 300.
    /// </summary>
    private static Item WithStats(int id, float value)
    {
        var item = MakeItem(id);
        var stats = item.gameObject.AddComponent<EquipmentStats>();
        foreach (var name in new[] { "m_damageProtection", "m_damageResistance" }) AccessTools.Field(typeof(EquipmentStats), name).SetValue(stats, new[] { value, 0f });
        foreach (var name in new[] { "m_impactResistance", "m_heatProtection", "m_movementPenalty", "m_staminaUsePenalty", "m_manaUseModifier", "m_rawWeight" })
            AccessTools.Field(typeof(EquipmentStats), name).SetValue(stats, value);
        AccessTools.Field(typeof(EquipmentStats), "m_baseMaxDurability").SetValue(stats, 300);
        return item;
    }

    [Fact]
    public void EachPieceGetsItsBasePiecesStatsWithTheBonuses()
    {
        foreach (var (id, from) in new[] { (-938570, 3100080), (-938571, 3100081), (-938572, 3100082) })
        {
            // The base piece gets 5 everywhere and the set piece starts at 1, so the results show
            // which stats were copied and which were adjusted.
            var source = WithStats(from, 5f);
            // A stat the base piece lacks stays as the piece had it.
            AccessTools.Field(typeof(EquipmentStats), "m_heatProtection").SetValue(source.GetComponent<EquipmentStats>(), 0f);
            ResourcesPrefabManager.Instance.ItemPrefabs[from] = source;
            var piece = WithStats(id, 1f);
            Log();
            new SL_Armor().ApplyToItem(piece);
            // The damage arrays come out as the base's 5 plus 2, giving 7; the base's own array
            // stays at 5, so the source prefab is not changed.
            Assert.Equal(new[] { 7f, 0f }, Get(piece, "m_damageProtection"));
            Assert.Equal(new[] { 7f, 0f }, Get(piece, "m_damageResistance"));
            Assert.Equal(new[] { 5f, 0f }, Get(source, "m_damageProtection"));
            // Impact becomes 5 plus 2, giving 7; heat is 0 on the base, so the piece keeps its own
            // 1.
            Assert.Equal(7f, Get(piece, "m_impactResistance"));
            Assert.Equal(1f, Get(piece, "m_heatProtection"));
            // The penalties, the mana modifier and the weight, including the derived real weight,
            // all come out at 3 from the base's 5.
            foreach (var name in new[] { "m_movementPenalty", "m_staminaUsePenalty", "m_manaUseModifier", "m_rawWeight", "m_realWeight" })
                Assert.Equal(3f, Get(piece, name));
            // Durability becomes 300 plus 2, giving 302, and the real durability follows it.
            Assert.Equal(302, Get(piece, "m_baseMaxDurability"));
            Assert.Equal(302, Get(piece, "m_realDurability"));
            Assert.Equal("[Info   :Marsh Mercenary Set] Marsh Mercenary Set stats applied for " + id + " from " + from + "\n", Log());
        }
        // A base piece's own ID is not a set piece, so its stats and the log both stay untouched.
        var other = WithStats(3100080, 1f);
        new SL_Armor().ApplyToItem(other);
        Assert.Equal(1f, Get(other, "m_impactResistance"));
        Assert.Equal("", Log());
    }
}

public class PoisonTests
{
    private readonly StatusEffectManager effects;
    private readonly CharacterEquipment equipment;

    public PoisonTests()
    {
        var character = Make<Character>("Player");
        character.Inventory = Make<CharacterInventory>("Inventory", character.gameObject);
        character.Inventory.Equipment = equipment = Make<CharacterEquipment>("Equipment", character.gameObject);
        effects = character.gameObject.AddComponent<StatusEffectManager>();
    }

    /// <summary>
    /// Equips -938571 in the head slot, -938570 in the chest slot and any other ID in the foot
    /// slot; equipped items stay on for the rest of the test.
    /// </summary>
    private void Wear(params int[] ids)
    {
        var slots = new[] { EquipmentSlot.EquipmentSlotIDs.Head, EquipmentSlot.EquipmentSlotIDs.Chest, EquipmentSlot.EquipmentSlotIDs.Foot };
        foreach (var id in ids) equipment.EquipItem(MakeItem(id), slots[id == -938571 ? 0 : id == -938570 ? 1 : 2]);
    }

    /// <summary>
    /// Clears any earlier total for the name, adds a fresh build-up, and returns the stored total,
    /// or NaN when nothing was stored.
    /// </summary>
    private float BuildUp(string name, float value)
    {
        var effect = Make<StatusEffect>(name);
        effect.IdentifierName = name;
        effects.BuildUps.Remove(name);
        effects.AddStatusEffectBuildUp(effect, value, null);
        return effects.BuildUps.TryGetValue(name, out var total) ? total : float.NaN;
    }

    [Fact]
    public void PoisonBuildUpIsScaledByThePiecesWorn()
    {
        // With no set piece worn, 20 stays 20; with the helmet alone it becomes 15.
        Assert.Equal(20f, BuildUp("Poisoned", 20f));
        Wear(-938571);
        Assert.Equal(15f, BuildUp("Poisoned", 20f));
        Wear(-938570, -938572);
        // With all three pieces worn, no build-up is stored at all.
        Assert.Equal(float.NaN, BuildUp("Poison_Extreme", 20f));
        Wear(3100081);
        // After 3100081 goes into the foot slot, Food Poisoned is also scaled, to 5 of 20; a
        // negative build-up and the unrelated Bleeding pass through unchanged.
        Assert.Equal(5f, BuildUp("Food Poisoned", 20f));
        Assert.Equal(-4f, BuildUp("Poisoned", -4f));
        Assert.Equal(20f, BuildUp("Bleeding", 20f));
    }

    [Fact]
    public void OnlyTheFullSetBlocksADirectPoison()
    {
        var poison = Make<StatusEffect>("Poison");
        poison.StatusName = "Poisoned";
        Wear(-938570, -938572);
        // With two pieces worn, the poison is still added.
        effects.AddStatusEffect(poison, null, null);
        Assert.Single(effects.Statuses);
        Wear(-938571);
        // With the helmet added, a second application is refused, so there is still only one
        // status.
        effects.AddStatusEffect(poison, null, null);
        Assert.Single(effects.Statuses);
    }
}
