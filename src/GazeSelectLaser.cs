/*
 * Reads whether a controller's trigger button is pressed, and counts a missing or invalid device
 * as not pressed.
 */
using UnityEngine.XR;

namespace VRMod
{
    internal partial class GazeSelect
    {
        // A controller's trigger is pressed.
        private static bool TriggerDown(XRNode node)
        {
            var dev = InputDevices.GetDeviceAtXRNode(node);
            return dev.isValid && dev.TryGetFeatureValue(CommonUsages.triggerButton, out bool t) && t;
        }
    }
}
