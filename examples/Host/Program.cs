// Does the BepInEx chainloader's part: puts the plug-in on a new GameObject, whose AddComponent
// calls Awake as Unity does, then prints what was loaded and which game methods are now patched.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<MarshMercenarySet>();
var info = (BepInPlugin)Attribute.GetCustomAttribute(typeof(MarshMercenarySet), typeof(BepInPlugin));
Console.WriteLine("Loaded " + info.Name + " " + info.Version);
foreach (var method in Harmony.GetAllPatchedMethods()) Console.WriteLine("Patched " + method.DeclaringType + "." + method.Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")");
