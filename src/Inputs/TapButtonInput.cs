using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace VRMod.Inputs
{
    /// <summary>
    /// A ButtonInput that reports a short pulse when a quick tap is released. Longer holds
    /// report nothing.
    /// </summary>
    internal class TapButtonInput : ButtonInput
    {
        /// <summary>Longest press, in seconds, that still counts as a tap.</summary>
        internal const float HoldThreshold = 0.4f;

        /// <summary>Seconds the button reads pressed after a tap, so it spans several frames.</summary>
        private const float PulseLength = 0.05f;

        /// <summary>Source button state at the last poll.</summary>
        private bool prev;

        /// <summary>Realtime of the last press edge.</summary>
        private float pressTime;

        /// <summary>Realtime until which the button reads pressed.</summary>
        private float pulseUntil;

        internal TapButtonInput(XRNode deviceNode, InputHelpers.Button button, int buttonID, ViveOverride viveOverride = ViveOverride.None)
            : base(deviceNode, button, buttonID, viveOverride)
        {
        }

        internal override void UpdateValues(CustomController vrController)
        {
            if (!CheckDevice())
            {
                return;
            }
            // Real time rather than scaled time, so tap timing and the pulse still work while the
            // game is paused or slowed.
            float now = Time.realtimeSinceStartup;
            bool pressed = PollButtonState();
            // Press edge: starts timing the hold; nothing is reported while the button is down.
            if (pressed && !prev)
            {
                pressTime = now;
            }
            // On the release edge: a quick release is a tap worth the pulse window; a longer
            // hold contributes nothing. The pulse's own expiry lowers the button again.
            if (!pressed && prev && now - pressTime < HoldThreshold)
            {
                // A release 0.3 s after the press raises the button for 0.05 s; a 0.5 s hold
                // raises nothing.
                pulseUntil = now + PulseLength;
            }
            // Written every poll so the pulse lowers itself once 0.05 s have passed, with no
            // separate release step.
            vrController.SetButtonValueById(buttonID, now < pulseUntil);
            // Updated last, so the edge checks above compare against the previous poll.
            prev = pressed;
        }
    }
}
