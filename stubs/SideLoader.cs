/*
 * Stand-in for the SideLoader mod, which registers custom items and their visuals. It holds the two
 * methods the plug-in patches, in one assembly as in the mod.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public class SL_Armor
    {
        /// <summary>The mod applies the template's fields to the item; the template here has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyToItem(Item item) { }
    }

    public static class CustomItemVisuals
    {
        /// <summary>Gives a custom item its own copy of the base item's visual.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject origVisuals) { return Object.Instantiate(origVisuals); }
    }
}
