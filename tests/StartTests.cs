/*
 * Startup tests: loading the plugin through Host writes every settings entry to the config file
 * and logs that VR started, and an edit to the config file on disk is read back into the live
 * setting during play.
 */
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;

namespace VRMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsPluginAndWritesEveryEntry()
        {
            // Host.Start runs the loader; each key below must then appear in the file it writes.
            Host.Start();
            string cfg = File.ReadAllText(Host.ConfigPath);
            foreach (string key in new[] { "VR performance mode", "Reduce sounds under heavy load", "Gaze selection", "Item hints",
                "Gaze text size = 34", "Gaze text background opacity", "Wrist chat never fades", "Interact or jump",
                "Controller movement direction", "Left-handed", "[Runtime hands]", "Freeze keeps character" })
                Assert.Contains(key, cfg);
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("VRMod"));
            Assert.Contains("[VR] Started.", File.ReadAllText(BepInEx.Paths.LogFilePath));
        }

        [Fact]
        public void ConfigFileEditIsTakenUpWithinThreeSeconds()
        {
            Host.Fresh();
            ModConfig.ReduceEffectsUnderLoad.Value = false;
            // The edit is made on disk only, flipping the performance-mode line that
            // ReduceEffectsUnderLoad is saved under.
            File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace("VR performance mode = false", "VR performance mode = true"));
            // 200 steps of 1/60 s make about 3.3 s, just past the three-second limit.
            Engine.Run(200, 1f / 60f);
            Assert.True(ModConfig.ReduceEffectsUnderLoad.Value);
            Assert.True(Host.Logged("1 setting(s) reloaded"));
            // Reset because the setting persists into later tests.
            ModConfig.ReduceEffectsUnderLoad.Value = false;
        }
    }
}
