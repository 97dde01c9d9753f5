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
Engine.Run(frames);

Console.WriteLine($"Ran {frames} frames ({Time.unscaledTime:0.0} s).");
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "VRMod.cfg"));
Console.WriteLine("Log: " + Paths.LogFilePath);
