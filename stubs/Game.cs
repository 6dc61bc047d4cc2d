/*
 * Stand-in for the game's own classes, in the global namespace as the game has them. It holds only
 * what the plug-in and its tests call, with plain bodies that do the game's part: items made from
 * registered prefabs, a merchant's pouch, equipment slots and status effects. Every method the
 * plug-in patches keeps a body of its own and is never inlined, so Harmony can patch it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

#pragma warning disable 169, 649 // private fields that only the plug-in reads and writes by name

/// <summary>
/// Models items, merchants, characters and status effects as MonoBehaviours reached through static
/// singletons. ItemManager.GenerateItemNetwork copies the prefab that ResourcesPrefabManager holds
/// under an ID, or gives null for an ID with no prefab. Item.ChangeParent moves an item under a
/// transform and records that transform's ItemContainer, while MerchantPouch.GetItemsFromID looks
/// only at the pouch's direct children. RefreshInventory reads the static
/// EnvironmentConditions.GameTime, so a caller sets that before each call. UID compares the strings
/// it wraps, so two default UIDs are equal.
/// </summary>
public struct UID
{
    private readonly string value;
    public UID(string value) { this.value = value; }
    public static implicit operator UID(string value) { return new UID(value); }
    public static implicit operator string(UID uid) { return uid.value; }
    public static bool operator ==(UID a, UID b) { return a.value == b.value; }
    public static bool operator !=(UID a, UID b) { return a.value != b.value; }
    public override bool Equals(object other) { return other is UID uid && uid == this; }
    public override int GetHashCode() { return value == null ? 0 : value.GetHashCode(); }
}

public static class EnvironmentConditions
{
    public static double GameTime;
}

public class Item : MonoBehaviour
{
    public int ItemID;
    public int Value;
    public Sprite ItemIcon;
    public bool IsPendingDestroy;
    public double RebuyLimitTime;
    public string PreviousOwnerUID;
    public ItemContainer ParentContainer { get; private set; }

    public void ChangeParent(Transform parent)
    {
        transform.parent = parent;
        ParentContainer = parent ? parent.GetComponent<ItemContainer>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character player, Merchant merchant, bool useRebuyValue) { return Value; }
}

public class ItemContainer : MonoBehaviour { }

public class ItemVisual : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>The leading number of the object's name, as in "-938570_Armor"; -1 without one.</summary>
    public int GetItemIDFromName()
    {
        var name = gameObject.name;
        var end = name.IndexOf('_');
        return int.TryParse(end < 0 ? name : name.Substring(0, end), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : -1;
    }
}

public class ArmorVisuals : ItemVisual
{
    public bool HideHair;
    public bool HideFace;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToCharacterVisuals() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkinnedMeshLateSettings() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReclaimVisuals() { }
}

public class VisualSlot : MonoBehaviour
{
    public ItemVisual CurrentVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals() { if (CurrentVisual) CurrentVisual.transform.parent = transform; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals(Item item) { if (CurrentVisual) CurrentVisual.transform.parent = transform; }
}

public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance { get; } = new ResourcesPrefabManager();
    /// <summary>The item prefabs that the game registered, by item ID.</summary>
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();

    public Item GetItemPrefab(int id) { return ItemPrefabs.TryGetValue(id, out var prefab) ? prefab : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(Item item) { return item ? item.ItemIcon : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(int id) { var prefab = GetItemPrefab(id); return prefab ? prefab.ItemIcon : null; }
}

public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();

    public Item GenerateItemNetwork(int id)
    {
        var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(id);
        return prefab ? Object.Instantiate(prefab.gameObject).GetComponent<Item>() : null;
    }
}

public class Dropable : MonoBehaviour { }

public class MerchantPouch : ItemContainer
{
    public Merchant Merchant;
    private double m_nextRefreshTime;

    /// <summary>
    /// Once the refresh time is reached, the stock on sale goes (the drop table's new stock is the
    /// game's) and the next refresh is a day later.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable dropable)
    {
        if (EnvironmentConditions.GameTime < m_nextRefreshTime) return;
        foreach (var item in GetComponentsInChildren<Item>(true)) item.IsPendingDestroy = true;
        m_nextRefreshTime = EnvironmentConditions.GameTime + 24;
    }

    public List<Item> GetItemsFromID(int id)
    {
        var items = new List<Item>();
        foreach (Transform child in transform)
        {
            var item = child.GetComponent<Item>();
            if (item && item.ItemID == id) items.Add(item);
        }
        return items;
    }
}

public class Merchant : MonoBehaviour
{
    public UID HolderUID;
    public ItemContainer MerchantPouch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool confirmed, Character character) { }
}

public class Character : MonoBehaviour
{
    public UID UID;
    public CharacterInventory Inventory;
}

public class CharacterInventory : MonoBehaviour
{
    public CharacterEquipment Equipment;
}

public class EquipmentSlot
{
    public enum EquipmentSlotIDs { Head, Chest, Foot }
}

public class CharacterEquipment : MonoBehaviour
{
    private readonly Dictionary<EquipmentSlot.EquipmentSlotIDs, Item> equipped = new Dictionary<EquipmentSlot.EquipmentSlotIDs, Item>();

    public void EquipItem(Item item, EquipmentSlot.EquipmentSlotIDs slot) { equipped[slot] = item; }
    public Item GetEquippedItem(EquipmentSlot.EquipmentSlotIDs slot) { return equipped.TryGetValue(slot, out var item) ? item : null; }
}

public class CharacterManager
{
    public static CharacterManager Instance { get; } = new CharacterManager();
    /// <summary>The character whose game this world is: the host online, the player offline.</summary>
    public Character WorldHost;

    public Character GetWorldHostCharacter() { return WorldHost; }
}

public class ItemStats : MonoBehaviour
{
    private int m_baseMaxDurability;
    private float m_rawWeight;
    private float m_realWeight;
    private int m_realDurability;
}

public class EquipmentStats : ItemStats
{
    private float[] m_damageProtection;
    private float[] m_damageResistance;
    private float m_impactResistance;
    private float m_heatProtection;
    private float m_movementPenalty;
    private float m_staminaUsePenalty;
    private float m_manaUseModifier;
}

public class StatusEffect : MonoBehaviour
{
    public string IdentifierName;
    public string StatusName;
    public string NameLocKey;
}

public class StatusEffectManager : MonoBehaviour
{
    private Character m_character;
    /// <summary>The build-up gathered so far, by effect identifier.</summary>
    public readonly Dictionary<string, float> BuildUps = new Dictionary<string, float>();
    public readonly List<StatusEffect> Statuses = new List<StatusEffect>();

    private void Awake() { m_character = GetComponent<Character>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatusEffectBuildUp(StatusEffect effect, float value, Character source)
    {
        BuildUps.TryGetValue(effect.IdentifierName, out var total);
        BuildUps[effect.IdentifierName] = total + value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatusEffect(StatusEffect effect, Character source, string[] infos) { Statuses.Add(effect); }
}
