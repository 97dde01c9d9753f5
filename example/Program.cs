// The host's part, as the game and its mod loader would play it: boot the game, let the loader
// start the plug-in found in VRMod.dll, run the frame loop, then show where the files went.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
if (File.Exists(Path.Combine(root, "LogOutput.log"))) File.Delete(Path.Combine(root, "LogOutput.log"));
Paths.SetRootPath(root);

new GameObject("RoR2Application").AddComponent<RoR2Application>();
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "VRMod.dll"));

// A little of a run: damage numbers and sounds every frame, so the budgets have something to do.
new GameObject("DamageNumberManager").AddComponent<DamageNumberManager>();
for (int i = 0; i < frames; i++)
{
    DamageNumberManager.instance.SpawnDamageNumber(10f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Default);
    Util.PlaySound("Play_UI_hit", null);
    Engine.Step();
}

Console.WriteLine($"Ran {frames} frames ({Time.unscaledTime:0.0} s); {DamageNumberManager.instance.emitted} damage numbers shown.");
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "VRMod.cfg"));
Console.WriteLine("Log: " + Paths.LogFilePath);
