using System;
using UnityEngine;
using UnityEngine.XR;

namespace VRMod.Inputs
{
    // Which hand-held controllers are actually connected, judged by the device name. Both wand
    // sets have a trackpad, which is why they earn the trackpad control scheme; every other
    // controller keeps the analogue defaults.
    //
    // Only used to choose defaults: a player can remap to anything.
    internal static class ViveControllers
    {
        static bool determined;
        static WandKind kind;

        /// <summary>
        /// A pad click counts as up at y &gt;= 0.35 and down at y &lt;= -0.35; a click at y = 0.2
        /// is neither.
        /// </summary>
        internal const float RegionThreshold = 0.35f;

        /// <summary>
        /// Evaluate runs on every read until it sets determined, so the answer can change from
        /// false to true once a wand shows up.
        /// </summary>
        internal static bool IsViveWand { get { if (!determined) Evaluate(); return kind == WandKind.Vive; } }
        internal static bool IsTrackpadWand { get { if (!determined) Evaluate(); return kind != WandKind.None; } }

        static void Evaluate()
        {
            // Check before deciding: the right hand's device can take a frame or two to appear,
            // and "none" here must not be remembered - a later check would then never find the
            // wands. So we re-check until one is seen.
            var classified = Classify(InputDevices.GetDeviceAtXRNode(XRNode.RightHand));
            // The left hand is consulted only when the right gives no wand.
            if (classified == WandKind.None) classified = Classify(InputDevices.GetDeviceAtXRNode(XRNode.LeftHand));
            // Once committed, the kind is never re-checked, so swapping controllers later keeps
            // the first result.
            if (classified != WandKind.None) { kind = classified; determined = true; StaticLogger.LogInfo("[VR input] " + (classified == WandKind.Vive ? "HTC Vive" : "Windows Mixed Reality") + " wands detected - using the trackpad-region control scheme (jump = right pad up, interact = right pad down, etc.)."); return; }

            // No wand in view yet - either it has not appeared, or the controller is something
            // else entirely. Hold off only while no named controller is present; a controller
            // that IS named commits to the analogue defaults.
            if (HasNamedController()) determined = true;
        }

        static WandKind Classify(InputDevice device)
        {
            if (!device.isValid || string.IsNullOrEmpty(device.name)) return WandKind.None;
            // Lower-cased so the name checks ignore case.
            var name = device.name.ToLowerInvariant();
            if (name.Contains("vive controller")) return WandKind.Vive;
            // A WMR name alone is not enough: only a WMR controller that exposes a pad counts.
            if (name.Contains("windows mr controller") || name.Contains("windows mixed reality") || name.Contains("microsoft motion"))
                if (HasTrackpad(device)) return WandKind.Wmr;
            return WandKind.None;
        }

        static bool HasTrackpad(InputDevice device)
        {
            // Either feature merely being readable counts as a pad; the values themselves are
            // ignored.
            bool click; Vector2 axis;
            return device.TryGetFeatureValue(CommonUsages.secondary2DAxisClick, out click)
                || device.TryGetFeatureValue(CommonUsages.secondary2DAxis, out axis);
        }

        static bool HasNamedController() =>
            (InputDevices.GetDeviceAtXRNode(XRNode.RightHand).isValid && !string.IsNullOrEmpty(InputDevices.GetDeviceAtXRNode(XRNode.RightHand).name))
            || (InputDevices.GetDeviceAtXRNode(XRNode.LeftHand).isValid && !string.IsNullOrEmpty(InputDevices.GetDeviceAtXRNode(XRNode.LeftHand).name));

        // A click on the pad itself; the axis says which half was pressed.
        internal static bool PadClickUp(InputDevice device) => PadClick(device, out var y) && y >= RegionThreshold;
        internal static bool PadClickDown(InputDevice device) => PadClick(device, out var y) && y <= -RegionThreshold;

        static bool PadClick(InputDevice device, out float y)
        {
            // y stays 0 on every path that returns false.
            y = 0f;
            if (!device.isValid) return false;
            // Any kind other than Wmr, including one not yet determined, reads the primary axis.
            if (kind == WandKind.Wmr)
            {
                // The WMR wand reports its pad as the secondary 2D axis.
                if (!device.TryGetFeatureValue(CommonUsages.secondary2DAxisClick, out var wmrClick) || !wmrClick) return false;
                if (!device.TryGetFeatureValue(CommonUsages.secondary2DAxis, out var wmrAxis)) return false;
                y = wmrAxis.y;
                return true;
            }
            // The Vive reports its pad on primary2DAxisClick, its axis on primary2DAxis.
            if (!device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out var click) || !click) return false;
            if (!device.TryGetFeatureValue(CommonUsages.primary2DAxis, out var axis)) return false;
            y = axis.y;
            return true;
        }
    }
}
