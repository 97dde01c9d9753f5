using RoR2;
using UnityEngine;

namespace VRMod.Inputs.Bindings
{
    // Turns the physical state into each action's state, once a frame, from the BindingDefs' Current
    // chords. A chord with a modifier fires when its button is pressed while the modifier is held
    // (either order for SwitchEquipment, the game's own pair); its button then fires nothing else
    // until released. A button that some chord uses as its modifier fires its own action when
    // released without a combo.
    internal static class BindingResolver
    {
        /// <summary>Longest press, in seconds, that still counts as a tap; a hold starts here.</summary>
        internal const float TapTime = 0.4f;
        /// <summary>Seconds an action reads on after a tap or a modifier's release.</summary>
        private const float PulseLength = 0.05f;

        private const int Inputs = PhysicalState.Count;
        private static readonly int Actions = System.Enum.GetValues(typeof(BindAction)).Length;
        private static readonly bool[] active = new bool[Actions], wasActive = new bool[Actions], combo = new bool[Actions];
        private static readonly float[] pulseUntil = new float[Actions];
        private static readonly float[] pressedAt = new float[Inputs];
        private static readonly bool[] modifierUsed = new bool[Inputs], ownedByCombo = new bool[Inputs], isModifier = new bool[Inputs];

        internal static bool IsActive(BindAction action) => active[(int)action];
        internal static bool JustActivated(BindAction action) => active[(int)action] && !wasActive[(int)action];

        private static bool showingKeyItem;
        private static float flashEnds;

        /// <summary>The key-item chords, for the wrist panel.</summary>
        internal static string KeyItemHint() =>
            BindingActions.ChordOf(BindAction.UseKeyItem).Label() + ": use   "
            + BindingActions.ChordOf(BindAction.NextElement).Label() + " / " + BindingActions.ChordOf(BindAction.PrevElement).Label() + ": element";

        // The dominant-hand option swaps the triggers and the grips.
        private static PhysicalInput Hand(PhysicalInput input)
        {
            if (!ModConfig.LeftHanded.Value) return input;
            switch (input)
            {
                case PhysicalInput.LeftTrigger: return PhysicalInput.RightTrigger;
                case PhysicalInput.RightTrigger: return PhysicalInput.LeftTrigger;
                case PhysicalInput.LeftGrip: return PhysicalInput.RightGrip;
                case PhysicalInput.RightGrip: return PhysicalInput.LeftGrip;
                default: return input;
            }
        }

        // Called once a frame, after PhysicalState.Update.
        internal static void Update()
        {
            float now = Time.unscaledTime;
            System.Array.Copy(active, wasActive, Actions);
            System.Array.Clear(isModifier, 0, Inputs);
            for (int i = 1; i < Inputs; i++)
            {
                var input = (PhysicalInput)i;
                if (PhysicalState.JustPressed(input)) { pressedAt[i] = now; modifierUsed[i] = ownedByCombo[i] = false; }
            }
            foreach (BindingDef d in BindingActions.All)
                if (d.Current.HasModifier) isModifier[(int)Hand(d.Current.Modifier)] = true;

            // Chords with a modifier first, so their buttons are owned before the plain chords read them.
            foreach (BindingDef d in BindingActions.All)
            {
                if (!d.Current.HasModifier) continue;
                PhysicalInput button = Hand(d.Current.Button), modifier = Hand(d.Current.Modifier);
                int a = (int)d.Action;
                bool both = PhysicalState.Down(button) && PhysicalState.Down(modifier);
                combo[a] = both && (combo[a] || PhysicalState.JustPressed(button)
                    || (d.Action == BindAction.SwitchEquipment && PhysicalState.JustPressed(modifier)));
                if (combo[a]) { modifierUsed[(int)modifier] = true; ownedByCombo[(int)button] = true; }
                active[a] = d.Current.Mode == ChordMode.Tap ? Tapped(button, now, a, PhysicalState.Down(modifier)) : combo[a] && Timed(d.Current.Mode, button, now);
            }

            foreach (BindingDef d in BindingActions.All)
            {
                if (d.Current.HasModifier || d.Current.IsNone) continue;
                PhysicalInput button = Hand(d.Current.Button);
                int a = (int)d.Action, b = (int)button;
                if (isModifier[b] && d.Current.Mode == ChordMode.Press)
                {
                    // Released with no combo: the modifier's own action, as a pulse.
                    if (PhysicalState.JustReleased(button) && !modifierUsed[b]) pulseUntil[a] = now + PulseLength;
                    active[a] = now < pulseUntil[a];
                }
                else if (d.Current.Mode == ChordMode.Tap)
                    active[a] = Tapped(button, now, a, !ownedByCombo[b] && !modifierUsed[b]);
                else
                    active[a] = PhysicalState.Down(button) && !ownedByCombo[b] && !(isModifier[b] && modifierUsed[b]) && Timed(d.Current.Mode, button, now);
            }
            KeyItemPanel();
        }

        // The wrist panel: shown while the key-item chords' modifier is held with a key item, and a
        // flash when one of them fires.
        private static void KeyItemPanel()
        {
            CharacterBody body = MotionControls.currentBody;
            KeyItemSlot slot = body ? body.GetComponent<KeyItemSlot>() : null;
            if (!slot || slot.keyItem == KeyItemIndex.None)
            {
                if (showingKeyItem) KeyItemIndicator.Show(false, slot);
                showingKeyItem = false;
                return;
            }
            Chord use = BindingActions.ChordOf(BindAction.UseKeyItem);
            bool holding = use.HasModifier && PhysicalState.Down(Hand(use.Modifier));
            // Once more after a flash has run out, so the panel hides.
            bool flashOver = flashEnds > 0f && Time.unscaledTime >= flashEnds;
            if (holding || showingKeyItem || flashOver) KeyItemIndicator.Show(holding, slot);
            if (flashOver) flashEnds = 0f;
            showingKeyItem = holding;
            string flash = JustActivated(BindAction.UseKeyItem) ? "Used" : JustActivated(BindAction.NextElement) ? "Element  ►"
                : JustActivated(BindAction.PrevElement) ? "◄  Element" : null;
            if (flash == null) return;
            KeyItemIndicator.Flash(slot, flash);
            flashEnds = Time.unscaledTime + 1.5f;
        }

        // Press: held. Hold: held past the tap time.
        private static bool Timed(ChordMode mode, PhysicalInput button, float now) =>
            mode != ChordMode.Hold || now - pressedAt[(int)button] >= TapTime;

        // A release within the tap time starts the pulse.
        private static bool Tapped(PhysicalInput button, float now, int action, bool allowed)
        {
            if (allowed && PhysicalState.JustReleased(button) && now - pressedAt[(int)button] < TapTime) pulseUntil[action] = now + PulseLength;
            return now < pulseUntil[action];
        }
    }
}
