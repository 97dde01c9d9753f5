using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.XR;
using VRMod.Inputs.Bindings;

namespace VRMod.Inputs
{
    internal enum WandKind { None, Vive, Wmr }

    // What each physical input of both controllers reads this frame and the frame before. Stick
    // directions switch on past FlickOn and off again below FlickOff; pad regions are read on
    // trackpad wands alone.
    internal static class PhysicalState
    {
        private const float FlickOn = 0.7f;
        private const float FlickOff = 0.35f;
        internal const int Count = 29;

        private static readonly bool[] down = new bool[Count];
        private static readonly bool[] before = new bool[Count];

        internal static Vector2 LeftStick { get; private set; }
        internal static Vector2 RightStick { get; private set; }

        internal static bool AnyDown
        {
            get
            {
                for (int i = 1; i < Count; i++) if (down[i]) return true;
                return false;
            }
        }

        internal static bool Down(PhysicalInput input) => down[(int)input] && input != PhysicalInput.None;
        internal static bool JustPressed(PhysicalInput input) => Down(input) && !before[(int)input];
        internal static bool JustReleased(PhysicalInput input) => !Down(input) && before[(int)input];
        internal static bool IsDirectional(PhysicalInput input) => input >= PhysicalInput.LeftStickUp && input <= PhysicalInput.RightStickRight;

        // "RightStickUp" reads "Right Stick Up".
        internal static string Label(PhysicalInput input) => Regex.Replace(input.ToString(), "(?<=[a-z])(?=[A-Z])", " ");

        // Called once a frame, before anything reads the state.
        internal static void Update()
        {
            System.Array.Copy(down, before, Count);
            InputDevice left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            InputDevice right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            bool wand = ViveControllers.IsTrackpadWand;
            Set(PhysicalInput.LeftX, Button(left, CommonUsages.primaryButton));
            Set(PhysicalInput.LeftY, Button(left, CommonUsages.secondaryButton));
            Set(PhysicalInput.RightA, Button(right, CommonUsages.primaryButton));
            Set(PhysicalInput.RightB, Button(right, CommonUsages.secondaryButton));
            Set(PhysicalInput.LeftTrigger, Button(left, CommonUsages.triggerButton));
            Set(PhysicalInput.RightTrigger, Button(right, CommonUsages.triggerButton));
            Set(PhysicalInput.LeftGrip, Button(left, CommonUsages.gripButton));
            Set(PhysicalInput.RightGrip, Button(right, CommonUsages.gripButton));
            // On a wand the stick click is the pad click, which the pad regions read instead.
            Set(PhysicalInput.LeftStickClick, !wand && Button(left, CommonUsages.primary2DAxisClick));
            Set(PhysicalInput.RightStickClick, !wand && Button(right, CommonUsages.primary2DAxisClick));
            Set(PhysicalInput.LeftMenu, Button(left, CommonUsages.menuButton));
            Set(PhysicalInput.RightMenu, Button(right, CommonUsages.menuButton));
            LeftStick = Axis(left);
            RightStick = Axis(right);
            Directions(PhysicalInput.LeftStickUp, LeftStick);
            Directions(PhysicalInput.RightStickUp, RightStick);
            Pad(PhysicalInput.LeftPadUp, left, wand);
            Pad(PhysicalInput.RightPadUp, right, wand);
        }

        private static void Set(PhysicalInput input, bool value) => down[(int)input] = value;

        private static bool Button(InputDevice device, InputFeatureUsage<bool> usage) =>
            device.isValid && device.TryGetFeatureValue(usage, out bool pressed) && pressed;

        private static Vector2 Axis(InputDevice device) =>
            device.isValid && device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 v) ? v : Vector2.zero;

        // Up, Down, Left, Right follow each other in PhysicalInput.
        private static void Directions(PhysicalInput up, Vector2 stick)
        {
            Flick(up, stick.y);
            Flick(up + 1, -stick.y);
            Flick(up + 2, -stick.x);
            Flick(up + 3, stick.x);
        }

        private static void Flick(PhysicalInput input, float amount) => Set(input, amount >= (down[(int)input] ? FlickOff : FlickOn));

        private static void Pad(PhysicalInput up, InputDevice device, bool wand)
        {
            bool padUp = wand && ViveControllers.PadClickUp(device), padDown = wand && ViveControllers.PadClickDown(device);
            Set(up, padUp);
            Set(up + 1, padDown);
            // Left and right: a pad click whose x is past the region threshold and not up or down.
            float x = 0f;
            bool side = wand && !padUp && !padDown && PadX(device, out x);
            Set(up + 2, side && x <= -ViveControllers.RegionThreshold);
            Set(up + 3, side && x >= ViveControllers.RegionThreshold);
        }

        // The WMR wand reports its pad as the secondary 2D axis, the Vive as the primary one.
        private static bool PadX(InputDevice device, out float x)
        {
            x = 0f;
            bool wmr = !ViveControllers.IsViveWand;
            if (!device.TryGetFeatureValue(wmr ? CommonUsages.secondary2DAxisClick : CommonUsages.primary2DAxisClick, out bool click) || !click) return false;
            if (!device.TryGetFeatureValue(wmr ? CommonUsages.secondary2DAxis : CommonUsages.primary2DAxis, out Vector2 axis)) return false;
            x = axis.x;
            return true;
        }
    }
}
