using System;
using BepInEx;
using UnityEngine;
using Vendetta;

StandInScene.Load();
Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vendetta-probe");
new GameObject("BepInEx").AddComponent(typeof(Plugin));
foreach (var h in Plugin.Hooks) Console.WriteLine(h.Name + " " + h.Attached);
