using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.XR;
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

        // The controllers: a stick controller in each hand unless named otherwise, all released.
        internal static InputDevice Left, Right;

        internal static void Controllers(string rightName = "Oculus Touch Controller - Right", string leftName = "Oculus Touch Controller - Left")
        {
            Left = InputDevices.Connect(XRNode.LeftHand, leftName);
            Right = InputDevices.Connect(XRNode.RightHand, rightName);
            Engine.Step();
        }

        internal static void Set(InputDevice device, InputFeatureUsage<bool> usage, bool down, int frames = 1)
        {
            device.SetFeatureValue(usage, down);
            Engine.Run(frames);
        }

        // The game's view of the VR controller: the local player's action.
        internal static bool Button(int action) => LocalUserManager.GetFirstLocalUser().inputPlayer.GetButton(action);
        internal static float Axis(int action) => LocalUserManager.GetFirstLocalUser().inputPlayer.GetAxis(action);
    }
}
