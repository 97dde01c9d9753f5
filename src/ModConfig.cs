/*
 * Binds the plug-in's fixed settings to its BepInEx config file and adds per-form runtime hand
 * settings on demand. New runtime keys are bound without saving and mark the file dirty;
 * FlushIfDirty then writes them in one save, after taking up any outside edit first. Tick looks at
 * the file's last write time every CheckInterval seconds and reloads the file when that time
 * differs from lastWrite. FlushIfDirty records the write time after each save, so its own writes
 * are not reloaded as edits. Init must run first, since the other members use File.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace VRMod
{
    // Every setting of the plug-in, bound to its .cfg file. Edits to the file apply while playing:
    // the file is checked every CheckInterval seconds and reloaded when it has changed.
    internal static class ModConfig
    {
        /// <summary>
        /// For example, a check at 10 s sets the next one for 13 s.
        /// </summary>
        private const float CheckInterval = 3f;

        /// <summary>
        /// The bound config file. Its name hides System.IO.File inside this class.
        /// </summary>
        internal static ConfigFile File;
        internal static ConfigEntry<bool> ReduceEffectsUnderLoad;
        internal static ConfigEntry<bool> ReduceSoundsUnderLoad;
        internal static ConfigEntry<bool> GazeSelection;
        internal static ConfigEntry<bool> ItemHints;
        internal static ConfigEntry<float> GazeTextSize;
        internal static ConfigEntry<float> GazeTextBackgroundOpacity;
        internal static ConfigEntry<bool> WristChatNoFade;
        internal static ConfigEntry<bool> InteractOrJump;
        internal static ConfigEntry<bool> ControllerMovementDirection;
        internal static ConfigEntry<bool> LeftHanded;
        internal static ConfigEntry<bool> RuntimeHandsDebug;
        internal static ConfigEntry<bool> FreezeKeepsCharacter;

        /// <summary>
        /// Set when a bind added a key the file did not hold, and cleared by FlushIfDirty.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// Unscaled time before which Tick skips its check.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// UTC write time of the file as last seen or saved here. A different time on disk means an
        /// outside edit.
        /// </summary>
        private static DateTime lastWrite;

        internal static void Init(ConfigFile file)
        {
            File = file;
            ReduceEffectsUnderLoad = file.Bind("Performance", "VR performance mode", false,
                "Reduce effects under heavy load: caps damage numbers, effects, experience orb and projectile visuals so the frame rate holds in busy fights.");
            ReduceSoundsUnderLoad = file.Bind("Performance", "Reduce sounds under heavy load", false,
                "Skips repeats of the same sound when very many play at once.");
            GazeSelection = file.Bind("Menus", "Gaze selection", true,
                "Selects the menu item you look at. Off: point at it with the controller's laser.");
            ItemHints = file.Bind("Menus", "Item hints", true,
                "Shows an item's name and description when you look at its icon.");
            GazeTextSize = file.Bind("Menus", "Gaze text size", 34f,
                "Font size of the text shown under the gaze.");
            GazeTextBackgroundOpacity = file.Bind("Menus", "Gaze text background opacity", 0.6f,
                "Opacity of the background behind the gaze text, 0 to 1.");
            WristChatNoFade = file.Bind("Menus", "Wrist chat never fades", true,
                "Keeps the chat on the wrist visible instead of fading it out.");
            InteractOrJump = file.Bind("Controls", "Interact or jump", false,
                "The Interact button jumps when there is nothing in reach to interact with.");
            ControllerMovementDirection = file.Bind("Controls", "Controller movement direction", false,
                "Moves in the direction the dominant hand points instead of the direction you look.");
            LeftHanded = file.Bind("Controls", "Left-handed", false,
                "Makes the left hand the dominant one: it aims, and the triggers and grips swap sides.");
            RuntimeHandsDebug = file.Bind("Runtime hands", "Debug", false,
                "Hand tuning tools: both grips + left stick click freezes the game, both grips + right stick click tests a form change.");
            FreezeKeepsCharacter = file.Bind("Runtime hands", "Freeze keeps character", false,
                "The debug freeze stops the enemies instead of time, so your character still moves.");
            // Taken after the binds, so any write they caused is not reloaded at the first check.
            lastWrite = WriteTime();
        }

        /// <summary>
        /// A float setting of a runtime hand or laser, "&lt;name&gt;_&lt;setting&gt;" in the
        /// "Runtime hands" section. BakedHandDefaults gives the default where it has one. The file is
        /// written by FlushIfDirty, once for a batch of binds.
        /// </summary>
        internal static ConfigEntry<float> BindRuntimeHand(string name, string setting, float defaultValue, string description)
        {
            // For example, the name "Acolyte" and the setting "ViewScale" give the key
            // "Acolyte_ViewScale".
            string key = name + "_" + setting;
            // A baked value that does not parse as an invariant-culture float leaves the caller's
            // default in place.
            if (BakedHandDefaults.Values.TryGetValue(key, out string baked)
                && float.TryParse(baked, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                defaultValue = parsed;
            var definition = new ConfigDefinition("Runtime hands", key);
            // Only a key not yet in the file marks it dirty, so binding an existing key again
            // leads to no save.
            dirty |= !File.ContainsKey(definition);
            bool save = File.SaveOnConfigSet;
            // With this off, Bind does not save the file for each new entry; the old setting is
            // put back after the call, and the save waits for FlushIfDirty.
            File.SaveOnConfigSet = false;
            ConfigEntry<float> entry = File.Bind(definition, defaultValue, new ConfigDescription(description));
            File.SaveOnConfigSet = save;
            return entry;
        }

        internal static void FlushIfDirty()
        {
            if (!dirty) return;
            // Cleared before saving, so a later call with no new binds does nothing.
            dirty = false;
            // An edit of the file not yet taken up is read first, so the save keeps it.
            if (WriteTime() != lastWrite) File.Reload();
            File.Save();
            // Recorded after the save, so Tick does not take this write for an outside edit.
            lastWrite = WriteTime();
        }

        // Called every frame by the plug-in.
        internal static void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckInterval;
            DateTime written = WriteTime();
            // Same time as last seen or saved: nothing has changed on disk since.
            if (written == lastWrite) return;
            lastWrite = written;
            // The plug-in's own saves change the file too; only a changed value is worth a line.
            int changed = 0;
            // Counts the SettingChanged events raised by this one reload. The handler is attached
            // only around the Reload call, so changes made at other times are not counted.
            EventHandler<SettingChangedEventArgs> count = (_, _) => changed++;
            File.SettingChanged += count;
            File.Reload();
            File.SettingChanged -= count;
            if (changed > 0)
                StaticLogger.LogInfo("[VR config] " + Path.GetFileName(File.ConfigFilePath) + " edited - " + changed + " setting(s) reloaded.");
        }

        /// <summary>
        /// Fully qualified because the File field hides System.IO.File here. A missing file gives
        /// DateTime.MinValue, which differs from any time recorded while the file existed, so Tick
        /// treats a deleted file as changed.
        /// </summary>
        private static DateTime WriteTime() => System.IO.File.Exists(File.ConfigFilePath) ? System.IO.File.GetLastWriteTimeUtc(File.ConfigFilePath) : DateTime.MinValue;
    }
}
