/*
 * Turns a held left grip into a chord for the key item: with the grip down and a key item present,
 * a right primary press (a trackpad click on wand controllers) pulses the use button, and a
 * sideways right-stick flick pulses the next or previous element button. Poll reads the XR devices
 * each frame into shared static state, and Apply then writes that state into the Rewired custom
 * controller, so Poll must run before Apply. A grip tap that triggers no combo is replayed as a
 * short grip press on release. Owns tells other input code which elements this class is driving at
 * the moment.
 */
using System.Runtime.CompilerServices;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using InputDevice = UnityEngine.XR.InputDevice;
using XRNode = UnityEngine.XR.XRNode;

namespace VRMod.Inputs;

internal static class KeyItemCombo
{
    internal const int UseElement = 33;

    internal const int NextElement = 34;

    internal const int PrevElement = 35;

    private const int GripElement = 10;

    private const int InteractElement = 6;

    private const int LookXAxis = 2;

    private const int LookYAxis = 3;

    /// <summary>
    /// Length in unscaled seconds of each made-up button press; the matching fields below hold the
    /// time each press ends.
    /// </summary>
    private const float Pulse = 0.12f;

    private const float IndicatorDelay = 0.15f;

    /// <summary>
    /// FlickOn and FlickOff form a hysteresis: stick x must pass 0.7 to fire a flick and then fall
    /// below 0.35 before another can fire, so one push gives one step.
    /// </summary>
    private const float FlickOn = 0.7f;

    private const float FlickOff = 0.35f;

    private static bool armed;

    private static bool gripPrev;

    private static bool aPrev;

    private static bool comboUsed;

    private static bool flickLatched;

    private static bool interactBlocked;

    private static float gripDownTime;

    private static float skillPulseUntil;

    private static float usePulseUntil;

    private static float nextPulseUntil;

    private static float prevPulseUntil;

    private static Vector2 rightStick;

    /// <summary>
    /// The grip is held back while the chord is armed, and it is also driven while a replayed grip
    /// tap is still running after release.
    /// </summary>
    internal static bool OwnsGrip
    {
        get
        {
            if (!armed)
            {
                return Time.unscaledTime < skillPulseUntil;
            }
            return true;
        }
    }

    internal static bool OwnsInteract => interactBlocked;

    /// <summary>
    /// While the chord is held, stick x is used for flicks, so horizontal look is taken over and
    /// zeroed.
    /// </summary>
    internal static bool OwnsLookX => armed && gripPrev;

    internal static bool Owns(BaseInput input)
    {
        if (input is ButtonInput buttonInput)
        {
            if ((buttonInput.ElementId == GripElement && OwnsGrip) || (buttonInput.ElementId == InteractElement && OwnsInteract))
            {
                return true;
            }
        }
        else if (input is VectorInput vectorInput && vectorInput.XAxisId == LookXAxis)
        {
            return OwnsLookX;
        }
        return false;
    }

    /// <summary>
    /// Gives null unless the first local user's body has a key item slot holding an item; Poll arms
    /// the chord only when this is non-null.
    /// </summary>
    internal static KeyItemSlot LocalSlot()
    {
        CharacterBody cachedBody = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        KeyItemSlot keyItemSlot = cachedBody ? cachedBody.keyItemSlot : null;
        if (keyItemSlot && keyItemSlot.keyItem != EquipmentIndex.None)
        {
            return keyItemSlot;
        }
        return null;
    }

    internal static void Poll()
    {
        float now = Time.unscaledTime;
        InputDevice left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
        InputDevice right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        bool gripHeld = left.isValid && left.IsPressed(InputHelpers.Button.GripButton, out bool gripPressed) && gripPressed;
        bool aHeld = ViveControllers.IsTrackpadWand ? (right.isValid && ViveControllers.PadClickDown(right)) : (right.isValid && right.IsPressed(InputHelpers.Button.PrimaryButton, out bool primaryPressed) && primaryPressed);
        if (!right.isValid || !right.TryGetFeatureValue(CommonUsages.primary2DAxis, out rightStick))
        {
            rightStick = Vector2.zero;
        }
        KeyItemSlot localSlot = null;
        // On the grip's press edge, aPrev takes the current button state, so a button already down
        // does not count as a use. A stick already past 0.35 latches the flick, so it must return
        // toward the centre before it can fire.
        if (gripHeld && !gripPrev)
        {
            localSlot = LocalSlot();
            armed = localSlot != null;
            comboUsed = false;
            gripDownTime = now;
            aPrev = aHeld;
            flickLatched = Mathf.Abs(rightStick.x) > FlickOff;
        }
        if (armed && gripHeld)
        {
            if (localSlot == null)
            {
                localSlot = LocalSlot();
            }
            // Only a fresh press counts: held A gives one use pulse, and Apply reports it for 0.12
            // s.
            if (aHeld && !aPrev)
            {
                usePulseUntil = now + Pulse;
                comboUsed = true;
                KeyItemIndicator.Flash(localSlot, "Used");
            }
            if (!flickLatched && Mathf.Abs(rightStick.x) > FlickOn)
            {
                if (rightStick.x > 0f)
                {
                    nextPulseUntil = now + Pulse;
                }
                else
                {
                    prevPulseUntil = now + Pulse;
                }
                comboUsed = true;
                flickLatched = true;
                KeyItemIndicator.Flash(localSlot, (rightStick.x > 0f) ? "Element  ►" : "◄  Element");
            }
            else if (flickLatched && Mathf.Abs(rightStick.x) < FlickOff)
            {
                flickLatched = false;
            }
        }
        if (!gripHeld && gripPrev && armed)
        {
            // A grip released with no combo sets a 0.12 s grip pulse, so a plain grip tap still
            // reaches the game, delayed until release.
            if (!comboUsed)
            {
                skillPulseUntil = now + Pulse;
            }
            armed = false;
        }
        // Interact stays blocked after the grip is released for as long as A is held, so the press
        // that fired Use cannot also act as interact.
        interactBlocked = (armed && gripHeld) || (interactBlocked && aHeld);
        // The indicator waits until the grip has been held for more than 0.15 s, so a quick tap
        // does not flash it.
        bool showIndicator = armed && gripHeld && now - gripDownTime > IndicatorDelay;
        KeyItemSlot keyItemSlot = armed ? (localSlot ?? LocalSlot()) : null;
        KeyItemIndicator.Show(showIndicator, keyItemSlot);
        gripPrev = gripHeld;
        aPrev = aHeld;
    }

    internal static void Apply(CustomController vr)
    {
        float now = Time.unscaledTime;
        if (OwnsGrip)
        {
            // While armed this writes false. After release it writes true until skillPulseUntil
            // passes.
            vr.SetButtonValueById(GripElement, now < skillPulseUntil);
        }
        if (OwnsInteract)
        {
            vr.SetButtonValueById(InteractElement, value: false);
        }
        if (OwnsLookX)
        {
            vr.SetAxisValueById(LookXAxis, 0f);
            // Vertical look still passes through, so only the flick axis is taken.
            vr.SetAxisValueById(LookYAxis, rightStick.y);
        }
        vr.SetButtonValueById(UseElement, now < usePulseUntil);
        vr.SetButtonValueById(NextElement, now < nextPulseUntil);
        vr.SetButtonValueById(PrevElement, now < prevPulseUntil);
    }

    /// <summary>
    /// gripPrev and aPrev are kept, so a grip still held after Reset cannot re-arm until it is
    /// released and pressed again.
    /// </summary>
    internal static void Reset()
    {
        interactBlocked = false;
        flickLatched = false;
        comboUsed = false;
        armed = false;
        prevPulseUntil = 0f;
        nextPulseUntil = 0f;
        usePulseUntil = 0f;
        skillPulseUntil = 0f;
        KeyItemIndicator.Show(holding: false, null);
    }
}
