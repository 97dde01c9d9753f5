// Stand-in for Unity's XR input (UnityEngine.XR) and the XR Interaction Toolkit
// (UnityEngine.XR.Interaction.Toolkit): the tracked controllers.
namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public static class InputHelpers { }
}
