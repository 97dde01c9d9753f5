/*
 * Registers a fixed table of bindable actions and keeps each action's current chord in step with
 * its config entry. The static constructor fills the list and lookup table. BindConfig then
 * attaches one config entry per action and resolves every Current. After that, edits to an entry,
 * Set, and ResetAll each rewrite Current and raise Changed, which listeners use to rebuild.
 * ConflictsWith compares the resolved chords of all actions. Until BindConfig or ReloadAll has
 * run, Current holds whatever it was initialised with, not a default.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace VRMod.Inputs.Bindings
{
    // One bindable action: its default chord, its name in the settings UI, and the config entry
    // that holds a player's override. The config string round-trips through Chord.ToString/TryParse.
    internal sealed class BindingDef
    {
        internal BindAction Action;
        internal int Element;           // game input element id, or -1 for actions with no game input
        internal string Name;
        internal string Description;
        internal Chord Default;
        internal Chord WandDefault;     // used instead when trackpad wands are connected
        /// <summary>
        /// Null until BindConfig attaches it, which is why Resolve, Set and ResetAll all tolerate a
        /// missing entry.
        /// </summary>
        internal ConfigEntry<string> Entry;
        /// <summary>
        /// The chord in effect, as resolved from Entry or chosen by capture or reset. ChordOf and
        /// ConflictsWith read only this field.
        /// </summary>
        internal Chord Current;
    }

    internal static class BindingActions
    {
        /// <summary>
        /// Kept in definition order, so config entries are bound in the order of the static
        /// constructor.
        /// </summary>
        internal static readonly List<BindingDef> All = new List<BindingDef>();
        /// <summary>
        /// Get and ChordOf index this directly, so an action that was never passed to Define throws
        /// instead of returning null.
        /// </summary>
        static readonly Dictionary<BindAction, BindingDef> byAction = new Dictionary<BindAction, BindingDef>();

        /// <summary>
        /// Raised after ReloadAll, after each single-entry reload, by Set when there is no config
        /// file, and by ResetAll.
        /// </summary>
        internal static event Action Changed;

        internal static BindingDef Get(BindAction a) => byAction[a];
        internal static Chord ChordOf(BindAction a) => byAction[a].Current;

        /// <summary>
        /// Defining the same action twice would replace its lookup entry but leave both definitions
        /// in All.
        /// </summary>
        static void Define(BindAction a, int element, string name, string desc, Chord def, Chord wand)
        {
            var d = new BindingDef { Action = a, Element = element, Name = name, Description = desc, Default = def, WandDefault = wand };
            All.Add(d);
            byAction[a] = d;
        }

        static BindingActions()
        {
            // Short aliases keep the three-argument Chord calls below readable.
            const ChordMode Press = ChordMode.Press, Tap = ChordMode.Tap, Hold = ChordMode.Hold;

            // Defaults: Primary=RightTrigger, Secondary=LeftTrigger, Utility=LeftGrip, Special=RightGrip.
            // The hand-swap option re-points the trigger bindings to their mirrored hand.
            Define(BindAction.Primary,   8,  "Primary skill",    "Fires the primary skill (right trigger by default). Left/right dominant hand still swaps the triggers and grips on top of this.",
                new Chord(PhysicalInput.RightTrigger, ChordMode.Press), new Chord(PhysicalInput.RightTrigger, ChordMode.Press));
            Define(BindAction.Secondary, 9,  "Secondary skill",  "Fires the secondary skill.",
                new Chord(PhysicalInput.LeftTrigger, ChordMode.Press), new Chord(PhysicalInput.LeftTrigger, ChordMode.Press));
            Define(BindAction.Utility,   10, "Utility skill",    "Fires the utility skill.",
                new Chord(PhysicalInput.LeftGrip, ChordMode.Press),   new Chord(PhysicalInput.LeftGrip, ChordMode.Press));
            Define(BindAction.Special,   11, "Special skill",    "Fires the special skill.",
                new Chord(PhysicalInput.RightGrip, ChordMode.Press), new Chord(PhysicalInput.RightGrip, ChordMode.Press));

            Define(BindAction.Interact,  6,  "Interact",  "Activates chests, shrines, the teleporter and other interactables.",
                new Chord(PhysicalInput.RightA), new Chord(PhysicalInput.RightPadDown));
            Define(BindAction.Jump,      7,  "Jump",      "Jump.",
                new Chord(PhysicalInput.RightB), new Chord(PhysicalInput.RightPadUp));
            Define(BindAction.Equipment, 12, "Use equipment", "Uses the equipment item.",
                new Chord(PhysicalInput.LeftX), new Chord(PhysicalInput.LeftPadUp));
            Define(BindAction.Sprint,    13, "Sprint",    "Sprint (or turn on Auto Sprint).",
                new Chord(PhysicalInput.LeftStickClick), new Chord(PhysicalInput.LeftPadDown));
            Define(BindAction.Ping,      14, "Ping",      "Pings what you are looking at.",
                new Chord(PhysicalInput.RightStickClick), new Chord(PhysicalInput.RightMenu));
            Define(BindAction.Pause,     24, "Pause menu", "Opens the pause menu. A tap binding shares its button with a hold binding (scoreboard by default).",
                new Chord(PhysicalInput.LeftY, Tap), new Chord(PhysicalInput.LeftMenu, Tap));
            Define(BindAction.Scoreboard, 15, "Scoreboard", "Shows the scoreboard / profile while held.",
                new Chord(PhysicalInput.LeftY, Hold), new Chord(PhysicalInput.LeftMenu, Hold));

            // Element -1 marks an action with no game input element of its own.
            Define(BindAction.SwitchEquipment, -1, "Switch equipment set",
                "With an item that gives a second equipment set, switches to the next set (the game's own combo is Interact held + Equipment; this is the same pair, in either order).",
                new Chord(PhysicalInput.RightA, Press, PhysicalInput.LeftX), new Chord(PhysicalInput.RightPadDown, Press, PhysicalInput.LeftPadUp));

            // Here LeftX is the modifier and RightB the button, so the same two buttons as Jump
            // and Equipment form a separate chord.
            Define(BindAction.UseKeyItem,  33, "Use key item",    "Uses the carried key item (Hallowed Concepts). A chord with a modifier: hold the first button, press the second. The modifier's own action then fires when it is released without a combo.",
                new Chord(PhysicalInput.RightB, Press, PhysicalInput.LeftX), new Chord(PhysicalInput.RightPadUp, Press, PhysicalInput.LeftPadUp));
            Define(BindAction.NextElement, 34, "Next element",    "Key item: next element.",
                new Chord(PhysicalInput.RightStickRight, Press, PhysicalInput.LeftX), new Chord(PhysicalInput.RightStickRight, Press, PhysicalInput.LeftPadUp));
            Define(BindAction.PrevElement, 35, "Previous element","Key item: previous element.",
                new Chord(PhysicalInput.RightStickLeft, Press, PhysicalInput.LeftX), new Chord(PhysicalInput.RightStickLeft, Press, PhysicalInput.LeftPadUp));
        }

        /// <summary>
        /// This is evaluated on every call, so "default" follows whatever controller kind is
        /// detected at the time of the next Resolve.
        /// </summary>
        internal static Chord DefaultFor(BindingDef d) => ViveControllers.IsTrackpadWand ? d.WandDefault : d.Default;

        // ---- configuration ------------------------------------------------------------------

        internal static void BindConfig(ConfigFile file)
        {
            foreach (var d in All)
            {
                // The display name is the config key, so renaming an action reads a different key
                // and loses the stored override.
                d.Entry = file.Bind("Bindings", d.Name, "default",
                    d.Description + " Format: Button, Modifier + Button, with an optional 'tap' or 'hold' suffix; "
                    + "'default' uses the built-in layout for your controller. Buttons: LeftX LeftY RightA RightB LeftTrigger RightTrigger LeftGrip RightGrip LeftStickClick RightStickClick LeftMenu RightMenu "
                    + "LeftStickUp/Down/Left/Right RightStickUp/Down/Left/Right LeftPadUp/Down/Left/Right RightPadUp/Down/Left/Right.");
                // Each handler reloads only its own action, since the loop variable is captured
                // per iteration.
                d.Entry.SettingChanged += (_, _) => Reload(d);
            }
            // Resolve after all entries exist so that every Current reflects the stored values
            // before Changed is raised once.
            ReloadAll();
        }

        internal static void ReloadAll()
        {
            foreach (var d in All) Resolve(d);
            Changed?.Invoke();
        }

        static void Reload(BindingDef d) { Resolve(d); Changed?.Invoke(); }

        static void Resolve(BindingDef d)
        {
            // A missing entry is treated as "default".
            var raw = d.Entry?.Value ?? "default";
            // The comparison ignores case and surrounding spaces, so " Default " also selects the
            // controller default.
            if (string.IsNullOrEmpty(raw) || raw.Trim().Equals("default", StringComparison.OrdinalIgnoreCase))
            { d.Current = DefaultFor(d); return; }
            if (Chord.TryParse(raw, out var c)) { d.Current = c; return; }
            // The invalid text is left in the config; only Current falls back, and the warning
            // repeats on each reload.
            StaticLogger.LogWarning($"[VR bindings] '{d.Name} = {raw}' is not a valid binding; using the default.");
            d.Current = DefaultFor(d);
        }

        // Called by the capture UI. Writing the config is what makes it stick and what makes the
        // SettingChanged handler rebuild; with no config file attached it just raises Changed.
        internal static void Set(BindingDef d, Chord c)
        {
            d.Current = c;
            // Storing "default" when the chord equals the default keeps the binding tracking the
            // controller kind. Assigning the value raises SettingChanged, which reloads the action
            // and raises Changed.
            if (d.Entry != null) d.Entry.Value = Equals(c, DefaultFor(d)) ? "default" : c.ToString();
            else { Changed?.Invoke(); }
        }

        internal static void ResetAll()
        {
            foreach (var d in All)
            {
                d.Current = DefaultFor(d);
                // Every entry that changes value fires its own reload and Changed, and one more
                // Changed follows the loop.
                if (d.Entry != null) d.Entry.Value = "default";
            }
            Changed?.Invoke();
        }

        // Two actions on one button is allowed - a tap binding and a hold binding sharing a button
        // is how the pause/scoreboard pair works. Anything else is a conflict worth naming.
        internal static List<BindingDef> ConflictsWith(BindingDef d)
        {
            var result = new List<BindingDef>();
            // An unbound action never conflicts with anything.
            if (d.Current.IsNone) return result;
            // Same button and modifier clash unless the modes are different and neither is Press.
            // For example, Pause (LeftY tap) and Scoreboard (LeftY hold) pass, but a LeftY press
            // would clash with both. SwitchEquipment (LeftX + RightA) does not clash with Interact
            // (RightA), because their modifiers differ.
            foreach (var o in All)
                if (!ReferenceEquals(o, d) && o.Current.Button == d.Current.Button && o.Current.Modifier == d.Current.Modifier
                    && (o.Current.Mode == d.Current.Mode || o.Current.Mode == ChordMode.Press || d.Current.Mode == ChordMode.Press))
                    result.Add(o);
            return result;
        }
    }
}
