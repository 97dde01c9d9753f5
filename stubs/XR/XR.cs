// Stand-in for Unity's XR input (UnityEngine.XR) and the XR Interaction Toolkit
// (UnityEngine.XR.Interaction.Toolkit): the tracked controllers. A connected device holds the
// feature values that its hardware reports; SetFeatureValue plays the hardware's part.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) { this.name = name; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<bool> secondary2DAxisClick = new InputFeatureUsage<bool>("Secondary2DAxisClick");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static readonly InputFeatureUsage<Vector2> secondary2DAxis = new InputFeatureUsage<Vector2>("Secondary2DAxis");
        public static readonly InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    public struct InputDevice
    {
        private readonly Dictionary<string, object> features;
        private readonly string deviceName;

        internal InputDevice(string name, Dictionary<string, object> features) { deviceName = name; this.features = features; }

        /// <summary>
        /// A device stays valid whenever it was built with features, even after Disconnect drops it
        /// from the node table; a Unity device stops being valid once it is disconnected.
        /// </summary>
        public bool isValid => features != null;
        public string name => deviceName;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => Read(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => Read(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => Read(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => Read(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => Read(usage.name, out value);

        /// <summary>The hardware's part: the device now reports this value (and so has this feature).</summary>
        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) => features[usage.name] = value;

        private bool Read<T>(string feature, out T value)
        {
            value = default;
            if (features == null || !features.TryGetValue(feature, out object v)) return false;
            value = (T)v;
            return true;
        }
    }

    public static class InputDevices
    {
        private static readonly Dictionary<XRNode, InputDevice> devices = new Dictionary<XRNode, InputDevice>();

        public static InputDevice GetDeviceAtXRNode(XRNode node) => devices.TryGetValue(node, out InputDevice d) ? d : default;

        /// <summary>The hardware's part: a controller appears at the node with the features of a stick controller.</summary>
        public static InputDevice Connect(XRNode node, string name)
        {
            var d = new InputDevice(name, new Dictionary<string, object>());
            foreach (var b in new[] { CommonUsages.primaryButton, CommonUsages.secondaryButton, CommonUsages.triggerButton,
                CommonUsages.gripButton, CommonUsages.menuButton, CommonUsages.primary2DAxisClick }) d.SetFeatureValue(b, false);
            d.SetFeatureValue(CommonUsages.trigger, 0f);
            d.SetFeatureValue(CommonUsages.grip, 0f);
            d.SetFeatureValue(CommonUsages.primary2DAxis, Vector2.zero);
            d.SetFeatureValue(CommonUsages.devicePosition, Vector3.zero);
            d.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
            devices[node] = d;
            return d;
        }

        public static void Disconnect(XRNode node) => devices.Remove(node);
    }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public static class InputHelpers
    {
        public enum Button { None, MenuButton, Trigger, Grip, TriggerButton, GripButton, PrimaryButton, SecondaryButton, Primary2DAxisClick, Secondary2DAxisClick }

        /// <summary>Reads the button (an analogue one is pressed past the threshold); false when the device lacks it.</summary>
        public static bool IsPressed(InputDevice device, Button button, out bool isPressed, float pressThreshold = -1f)
        {
            float threshold = pressThreshold >= 0f ? pressThreshold : 0.1f;
            isPressed = false;
            switch (button)
            {
                case Button.Trigger: return Analogue(device, CommonUsages.trigger, threshold, out isPressed);
                case Button.Grip: return Analogue(device, CommonUsages.grip, threshold, out isPressed);
                case Button.MenuButton: return device.TryGetFeatureValue(CommonUsages.menuButton, out isPressed);
                case Button.TriggerButton: return device.TryGetFeatureValue(CommonUsages.triggerButton, out isPressed);
                case Button.GripButton: return device.TryGetFeatureValue(CommonUsages.gripButton, out isPressed);
                case Button.PrimaryButton: return device.TryGetFeatureValue(CommonUsages.primaryButton, out isPressed);
                case Button.SecondaryButton: return device.TryGetFeatureValue(CommonUsages.secondaryButton, out isPressed);
                case Button.Primary2DAxisClick: return device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out isPressed);
                case Button.Secondary2DAxisClick: return device.TryGetFeatureValue(CommonUsages.secondary2DAxisClick, out isPressed);
                default: return false;
            }
        }

        private static bool Analogue(InputDevice device, InputFeatureUsage<float> usage, float threshold, out bool isPressed)
        {
            bool ok = device.TryGetFeatureValue(usage, out float v);
            isPressed = ok && v >= threshold;
            return ok;
        }
    }
}
