using System;
using System.IO;
using UnityEngine;
using Xunit;

// Harmony patches and the plug-in's statics are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, as BepInEx does, after an earlier run of the game left a config behind,
/// and keeps what it logs.
/// </summary>
internal static class Plugin
{
    internal const string ConfigPath = "BepInEx/config/ralnelin.marshmercenaryset.cfg";
    private static readonly StringWriter output = new StringWriter();
    internal static readonly string LoadLog;

    static Plugin()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Stock]\nSeededWorlds = EarlierWorld/-938570,EarlierWorld/-938571,EarlierWorld/-938572,LegacyWorld\n");
        Console.SetOut(output);
        new GameObject("BepInEx_Manager").AddComponent<MarshMercenarySet>();
        LoadLog = Log();
    }

    /// <summary>What the plug-in logged since the last call.</summary>
    internal static string Log()
    {
        var text = output.ToString();
        output.GetStringBuilder().Clear();
        return text;
    }

    internal static T Make<T>(string name, GameObject parent = null) where T : Component
    {
        var made = new GameObject(name);
        if (parent) made.transform.parent = parent.transform;
        return made.AddComponent<T>();
    }

    internal static Item MakeItem(int id)
    {
        var item = Make<Item>("Item " + id);
        item.ItemID = id;
        return item;
    }

    internal static Material BlueSand(string name = "mat_cha_blueSandArmor")
    {
        var material = new Material(Shader.Find("Custom/Main")) { name = name };
        material.SetTexture("_MainTex", null);
        material.SetTexture("_EmissionTex", null);
        return material;
    }
}
