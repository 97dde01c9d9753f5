using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.XR;

namespace VRMod
{
    // Builds a hand from a model at run time: the side's hand of the model (with its forearm where
    // the form's Forearm value is true) is copied under the controller, posed by that form's values.
    internal static class RuntimeHands
    {
        /// <summary>The hand, or null while the model is not ready (no hand found, or its skin not loaded).</summary>
        internal static Hand TryBuildHand(HandController controller, string configName, Transform source, Transform hiddenForm)
        {
            if (!controller || !source) return null;
            bool left = controller.xrNode == XRNode.LeftHand;
            Transform bone = FindHand(source, left, hiddenForm);
            if (!bone) return null;
            Renderer[] renderers = bone.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return null;
            foreach (Renderer r in renderers) if (!r.sharedMaterial) return null;

            bool forearm = BakedHandDefaults.Values.TryGetValue(configName + "_Forearm", out string f) && f == "true";
            Transform part = forearm && bone.parent && bone.parent != source ? bone.parent : bone;

            var handObject = new GameObject("VRHand " + configName + (left ? " (left)" : " (right)"));
            handObject.transform.SetParent(controller.transform, false);
            Hand hand = handObject.AddComponent<Hand>();
            var alignerObject = new GameObject("Aligner");
            alignerObject.transform.SetParent(handObject.transform, false);
            GameObject copy = Object.Instantiate(part.gameObject, alignerObject.transform, false);
            copy.SetActive(true);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
            // Baked: each skinned mesh becomes a plain mesh in the pose it has now.
            foreach (SkinnedMeshRenderer skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material material = skinned.sharedMaterial;
                GameObject owner = skinned.gameObject;
                Object.DestroyImmediate(skinned);
                owner.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            // Names in MeshCentrePivot pivot at the centre of their meshes rather than at the bone.
            if (BakedHandDefaults.MeshCentrePivot.Contains(configName))
            {
                Vector3 centre = Vector3.zero;
                Renderer[] copied = copy.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in copied) centre += copy.transform.InverseTransformPoint(r.transform.position);
                copy.transform.localPosition = -centre / copied.Length;
            }
            alignerObject.AddComponent<RuntimeHandAligner>().Bind(configName, left);
            StaticLogger.LogInfo("[VR hands] " + (left ? "Left" : "Right") + " hand built for '" + configName + "' from '" + part.name + "'.");
            return hand;
        }

        // The side's hand bone: a transform named like "HandL" / "LeftHand", not under the hidden form.
        private static Transform FindHand(Transform t, bool left, Transform hiddenForm)
        {
            if (hiddenForm && t == hiddenForm) return null;
            string n = t.name.ToLowerInvariant().Replace("_", "").Replace(".", "");
            if (n == (left ? "handl" : "handr") || n == (left ? "lefthand" : "righthand")) return t;
            foreach (Transform child in t)
            {
                Transform found = FindHand(child, left, hiddenForm);
                if (found) return found;
            }
            return null;
        }

        /// <summary>A "x, y, z, w" rotation from BakedHandDefaults; identity when missing.</summary>
        internal static Quaternion BakedRotation(string key)
        {
            if (!BakedHandDefaults.Values.TryGetValue(key, out string text)) return Quaternion.identity;
            string[] p = text.Split(',');
            float F(int i) => float.Parse(p[i].Trim(), CultureInfo.InvariantCulture);
            return p.Length == 4 ? new Quaternion(F(0), F(1), F(2), F(3)) : Quaternion.identity;
        }
    }

    // Poses a built hand from its form's values, every frame, so edits to the config apply while playing:
    // RotBase × Euler(RotX, RotY, RotZ), PosX/Y/Z and Scale.
    internal class RuntimeHandAligner : MonoBehaviour
    {
        internal bool menuHand;
        private Quaternion rotBase = Quaternion.identity;
        private ConfigEntry<float> rotX, rotY, rotZ, posX, posY, posZ, scale;

        internal void Bind(string configName, bool left)
        {
            string side = left ? "Left" : "Right";
            rotBase = RuntimeHands.BakedRotation(configName + "_" + side + "RotBase");
            rotX = ModConfig.BindRuntimeHand(configName, side + "RotX", 0f, "Hand rotation (degrees) around X, after RotBase. Live while playing.");
            rotY = ModConfig.BindRuntimeHand(configName, side + "RotY", 0f, "Hand rotation (degrees) around Y, after RotBase. Live while playing.");
            rotZ = ModConfig.BindRuntimeHand(configName, side + "RotZ", 0f, "Hand rotation (degrees) around Z, after RotBase. Live while playing.");
            posX = ModConfig.BindRuntimeHand(configName, side + "PosX", 0f, "Hand offset, metres along the controller's X. Live while playing.");
            posY = ModConfig.BindRuntimeHand(configName, side + "PosY", 0f, "Hand offset, metres along the controller's Y. Live while playing.");
            posZ = ModConfig.BindRuntimeHand(configName, side + "PosZ", 0f, "Hand offset, metres along the controller's Z. Live while playing.");
            scale = ModConfig.BindRuntimeHand(configName, "Scale", 1f, "Hand scale. Live while playing.");
            ModConfig.FlushIfDirty();
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (rotX == null) return;
            transform.localRotation = rotBase * Quaternion.Euler(rotX.Value, rotY.Value, rotZ.Value);
            transform.localPosition = new Vector3(posX.Value, posY.Value, posZ.Value);
            transform.localScale = Vector3.one * scale.Value;
        }
    }
}
