/*
 * Names the controller inputs, press modes and game actions that a binding can use, and the Chord
 * value that joins them. ToString writes a chord in the config's form and TryParse reads that form
 * back, so a bound chord read back from its text compares equal. Label gives the spaced text shown
 * to the player. The enums' numbering is relied on elsewhere: members serve as array indexes and,
 * for the stick and pad directions, as offsets from the Up member.
 */
using System;

namespace VRMod.Inputs.Bindings
{
    // Every physical input a binding can name, in the order the Bindings description lists them.
    internal enum PhysicalInput
    {
        /// <summary>
        /// Value 0 means no input. It is the default of a Chord's Button and Modifier, and
        /// PhysicalState's loops start at 1 to skip it.
        /// </summary>
        None,
        /// <summary>
        /// None plus these 28 members make 29, the value of PhysicalState.Count, which sizes the
        /// arrays these values index.
        /// </summary>
        LeftX, LeftY, RightA, RightB,
        LeftTrigger, RightTrigger, LeftGrip, RightGrip,
        LeftStickClick, RightStickClick, LeftMenu, RightMenu,
        /// <summary>
        /// Each stick and pad group keeps the Up, Down, Left, Right order, because PhysicalState
        /// sets the other three as Up + 1 to Up + 3.
        /// </summary>
        LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight,
        RightStickUp, RightStickDown, RightStickLeft, RightStickRight,
        LeftPadUp, LeftPadDown, LeftPadLeft, LeftPadRight,
        RightPadUp, RightPadDown, RightPadLeft, RightPadRight,
    }

    // Press: on while held. Tap: a short pulse when let go quickly. Hold: on while held past the tap time.
    internal enum ChordMode { Press, Tap, Hold }

    /// <summary>
    /// Numbered from 0 with no gaps, so BindingResolver sizes its per-action arrays by the member
    /// count and indexes them by the cast value.
    /// </summary>
    internal enum BindAction
    {
        Primary, Secondary, Utility, Special, Interact, Jump, Equipment, Sprint, Ping, Pause, Scoreboard,
        SwitchEquipment, UseKeyItem, NextElement, PrevElement,
    }

    // A button, how it is pressed, and an optional modifier held first. Written in the config as
    // "Modifier + Button mode", e.g. "LeftX + RightB" or "LeftY hold".
    internal readonly struct Chord : IEquatable<Chord>
    {
        internal readonly PhysicalInput Button;
        internal readonly ChordMode Mode;
        internal readonly PhysicalInput Modifier;

        internal Chord(PhysicalInput button, ChordMode mode = ChordMode.Press, PhysicalInput modifier = PhysicalInput.None)
        {
            Button = button;
            Mode = mode;
            Modifier = modifier;
        }

        internal bool HasModifier => Modifier != PhysicalInput.None;
        internal bool IsNone => Button == PhysicalInput.None;

        /// <summary>
        /// For example, the modifier LeftX, the button RightB and Hold give "Left X + Right B
        /// (hold)". Press adds no suffix.
        /// </summary>
        internal string Label()
        {
            if (IsNone) return "unbound";
            string text = (HasModifier ? PhysicalState.Label(Modifier) + " + " : "") + PhysicalState.Label(Button);
            return Mode == ChordMode.Press ? text : text + " (" + Mode.ToString().ToLowerInvariant() + ")";
        }

        /// <summary>
        /// The config's text form, which TryParse reads back. An unbound chord writes "None", which
        /// parses to the default chord.
        /// </summary>
        public override string ToString()
        {
            if (IsNone) return "None";
            string text = (HasModifier ? Modifier + " + " : "") + Button;
            return Mode == ChordMode.Press ? text : text + " " + Mode.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns false for text it cannot read, and true with the default, unbound chord for
        /// "None". Tracing "LeftX + RightB hold": the " hold" suffix sets Hold and leaves "LeftX +
        /// RightB", which splits on '+' into the modifier LeftX and the button RightB.
        /// </summary>
        internal static bool TryParse(string text, out Chord chord)
        {
            chord = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string rest = text.Trim();
            ChordMode mode = ChordMode.Press;
            foreach (ChordMode m in new[] { ChordMode.Tap, ChordMode.Hold, ChordMode.Press })
            {
                string suffix = " " + m.ToString().ToLowerInvariant();
                // The suffix needs its leading space, so a bare "hold" is read as an input name
                // and fails. Press is in the list so that an explicit " press" is accepted.
                if (rest.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { mode = m; rest = rest.Substring(0, rest.Length - suffix.Length).TrimEnd(); break; }
            }
            string[] parts = rest.Split('+');
            if (parts.Length > 2 || !ParseInput(parts[parts.Length - 1], out PhysicalInput button)) return false;
            PhysicalInput modifier = PhysicalInput.None;
            // A modifier may not be None, and a modifier may not pair with a None button.
            if (parts.Length == 2 && (!ParseInput(parts[0], out modifier) || modifier == PhysicalInput.None || button == PhysicalInput.None)) return false;
            // A None button gives the default chord, whatever mode was written.
            chord = button == PhysicalInput.None ? default : new Chord(button, mode, modifier);
            return true;
        }

        private static bool ParseInput(string text, out PhysicalInput input)
        {
            text = text.Trim();
            input = PhysicalInput.None;
            // The first-letter test turns away numeric text such as "3", which Enum.TryParse would
            // otherwise accept as a value.
            return text.Length > 0 && char.IsLetter(text[0]) && Enum.TryParse(text, true, out input) && Enum.IsDefined(typeof(PhysicalInput), input);
        }

        public bool Equals(Chord other) => Button == other.Button && Mode == other.Mode && Modifier == other.Modifier;
        public override bool Equals(object obj) => obj is Chord c && Equals(c);
        /// <summary>
        /// Combines the three fields with the multiplier 31, so equal chords give equal hashes.
        /// </summary>
        public override int GetHashCode() => ((int)Button * 31 + (int)Mode) * 31 + (int)Modifier;
    }
}
