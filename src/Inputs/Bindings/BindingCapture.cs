using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VRMod.Inputs.Bindings
{
    // The "press the button you want" flow.
    // First every button is released (otherwise the button you clicked Rebind with is the answer);
    // then the first new press is the button, and any other button already held is its modifier.
    // Keeping the button held past the decision time makes it a hold binding.
    internal static class BindingCapture
    {
        internal static event Action<BindingDef> Finished;

        static Phase phase;
        static BindingDef target;
        static PhysicalInput button;
        static PhysicalInput modifier;
        static float started;
        static float pressedAt;

        internal static bool Listening => phase != Phase.Idle;
        internal static BindingDef Target => target;

        internal static string Status
        {
            get
            {
                switch (phase)
                {
                    case Phase.WaitRelease: return "release all buttons…";
                    case Phase.WaitPress:   return "press a button (hold another first for a combo)…";
                    // Shown while deciding between press and hold, e.g. "modifier + button".
                    case Phase.WaitButtonRelease: return $"{(modifier != PhysicalInput.None ? PhysicalState.Label(modifier) + " + " : "")}{PhysicalState.Label(button)} … keep holding for a hold binding";
                    default: return "";
                }
            }
        }

        internal static void Begin(BindingDef def)
        {
            // A second Begin replaces the target without raising Finished for the first.
            target = def;
            phase = Phase.WaitRelease;
            // The timeout counts from here across all phases, including the wait for a hold.
            started = Time.unscaledTime;
            button = modifier = PhysicalInput.None;
            StaticLogger.LogInfo($"[VR bindings] Listening for '{def.Name}'.");
        }

        internal static void Cancel()
        {
            var def = target;
            phase = Phase.Idle;
            target = null;
            // Finished fires even when nothing was bound, so the UI can leave its listening state.
            if (def != null) Finished?.Invoke(def);
        }

        // Gives up when no binding is made within this many seconds.
        const float Timeout = 8f;
        /// <summary>
        /// Released before 0.6 s makes a press or tap; still held at 0.6 s makes a hold.
        /// </summary>
        const float HoldDecision = 0.6f;

        internal static void Tick()
        {
            var now = Time.unscaledTime;
            // Without this, listening would survive forever in any state that waits on an input.
            if (now - started > Timeout)
            {
                StaticLogger.LogInfo("[VR bindings] Timed out.");
                Cancel();
                return;
            }
            switch (phase)
            {
                case Phase.WaitRelease:
                    if (!PhysicalState.AnyDown) { phase = Phase.WaitPress; }
                    break;

                case Phase.WaitPress:
                    // Scans input values 1 to 28; when several are pressed in one frame, the
                    // lowest value wins.
                    for (int i = 1; i < PhysicalState.Count; i++)
                    {
                        var input = (PhysicalInput)i;
                        if (!PhysicalState.JustPressed(input)) continue;
                        button = input;
                        pressedAt = now;
                        modifier = PhysicalInput.None;
                        // A button that was already held (and is not a stick direction) is the modifier.
                        for (int j = 1; j < PhysicalState.Count; j++)
                        {
                            var m = (PhysicalInput)j;
                            // A button pressed this same frame is simultaneous, not held first, so
                            // it cannot be the modifier.
                            if (j == i || !PhysicalState.Down(m) || PhysicalState.JustPressed(m)) continue;
                            if (PhysicalState.IsDirectional(m)) continue;
                            modifier = m;
                            break;
                        }
                        // Directions are instantaneous - there is nothing to release before them.
                        if (PhysicalState.IsDirectional(button)) { Commit(ChordMode.Press); return; }
                        phase = Phase.WaitButtonRelease;
                        return;
                    }
                    break;

                case Phase.WaitButtonRelease:
                    // Another input pressed while the first is held: WaitPress makes the held one its modifier.
                    for (int i = 1; i < PhysicalState.Count && modifier == PhysicalInput.None; i++)
                        if (PhysicalState.JustPressed((PhysicalInput)i)) goto case Phase.WaitPress;
                    // Held past the decision time with no release: a hold binding.
                    if (now - pressedAt >= HoldDecision) { Commit(ChordMode.Hold); break; }

                    if (!PhysicalState.Down(button))
                    {
                        // Released in time: a plain press, or a tap when another action already
                        // holds this button - the only case where the two are ambiguous at all.
                        var mode = ChordMode.Press;
                        // Tap only when, with no modifier, another action holds this button as a
                        // Hold: capturing Pause on LeftY while Scoreboard is LeftY hold gives a
                        // tap.
                        if (modifier == PhysicalInput.None)
                            foreach (var d in BindingActions.All)
                                if (!ReferenceEquals(d, target) && !d.Current.HasModifier && d.Current.Button == button
                                    && d.Current.Mode == ChordMode.Hold) { mode = ChordMode.Tap; break; }
                        Commit(mode);
                    }
                    break;
            }
        }

        static void Commit(ChordMode mode)
        {
            var chord = new Chord(button, mode, modifier);
            var def = target;
            // Capture is cleared before Set so handlers of Changed already see it idle.
            phase = Phase.Idle;
            target = null;
            BindingActions.Set(def, chord);
            StaticLogger.LogInfo($"[VR bindings] '{def.Name}' = {chord}.");
            Finished?.Invoke(def);
        }

        enum Phase
        {
            Idle,
            WaitRelease,
            WaitPress,
            WaitButtonRelease,
        }
    }
}
