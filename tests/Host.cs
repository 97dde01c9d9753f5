using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRMod.Tests
{
    // The game and its mod loader, as the example plays them: boots the game once, lets the loader
    // start the plug-in from VRMod.dll in a fresh BepInEx folder, and keeps every log line.
    internal static class Host
    {
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Level + ": " + e.Data);
        }

        internal static readonly List<string> Log = new List<string>();
        private static bool started;

        internal static string ConfigPath => Path.Combine(Paths.ConfigPath, "VRMod.cfg");

        internal static void Start()
        {
            if (started) return;
            started = true;
            Paths.SetRootPath(Path.Combine(Path.GetTempPath(), "vrmod-tests-" + Guid.NewGuid().ToString("N")));
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            Chainloader.Start(typeof(VRMod).Assembly.Location);
            Engine.Step();
        }

        /// <summary>Starts the plug-in if needed and lets dt seconds pass in one frame, so earlier windows age out.</summary>
        internal static void Fresh(float dt = 11f)
        {
            Start();
            Engine.Step(dt);
            Log.Clear();
        }

        internal static bool Logged(string part) => Log.Exists(l => l.Contains(part));
    }
}
