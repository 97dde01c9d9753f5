using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace VRMod
{
    // Moves the game's menus to world space in front of the UI camera as the game makes them: the
    // main menu, the lobby, the pause screen with its settings, the run report, the pickers and the
    // HUD with its scoreboard. The HUD's item inventory and chat go onto the left wrist.
    internal static class UIFixes
    {
        internal static readonly Vector2 hdResolution = new Vector2(1920f, 1080f);
        internal static readonly Vector3 menuPosition = new Vector3(0f, 0f, 2.5f);
        internal static readonly Vector3 menuScale = Vector3.one * 0.0015f;

        internal static Camera cachedUICam;
        /// <summary>The HUD's item inventory, once it is on the wrist.</summary>
        internal static Transform WristInventory;

        /// <summary>Each HUD done, with what it put on the wrist.</summary>
        private static readonly Dictionary<HUD, List<Transform>> wristDone = new Dictionary<HUD, List<Transform>>();

        internal static void Init()
        {
            RoR2Application.onUpdate += Tick;
        }

        /// <summary>The local camera rig's UI camera.</summary>
        internal static Camera GetUICamera()
        {
            if (cachedUICam) return cachedUICam;
            CameraRigController rig = Utils.localCameraRig;
            cachedUICam = rig ? rig.uiCam : null;
            return cachedUICam;
        }

        /// <summary>Puts the canvas in world space, resolution wide, at position in front of the UI camera (its yaw), at that scale.</summary>
        internal static void CanvasToWorldSpace(GameObject go, Vector2 resolution, Vector3 position, Vector3 scale)
        {
            Camera cam = GetUICamera();
            Canvas canvas = go ? go.GetComponent<Canvas>() : null;
            if (!cam || !canvas) return;
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = cam;
            if (go.transform is RectTransform rt) rt.sizeDelta = resolution;
            Quaternion yaw = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
            go.transform.SetPositionAndRotation(cam.transform.position + yaw * position, yaw);
            go.transform.localScale = scale;
            Utils.SetLayerRecursive(go, LayerIndex.ui.intVal);
            StaticLogger.LogInfo("[VR UI] Moved '" + go.name + "' to world space.");
        }

        private static void Tick()
        {
            // What an ended run's HUD put on the wrist goes with it.
            foreach (HUD gone in new List<HUD>(wristDone.Keys))
                if (!gone) { wristDone[gone].ForEach(t => { if (t) Object.Destroy(t.gameObject); }); wristDone.Remove(gone); }
            if (!GetUICamera()) return;
            foreach (MonoBehaviour screen in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!(screen is MainMenuController || screen is CharacterSelectController || screen is PauseScreenController
                    || screen is GameEndReportPanelController || screen is HUD || screen is PickupPickerPanel
                    || screen is RemoteOperationDronePickerPanel || screen is DroneScrapperPickerPanel)) continue;
                Canvas canvas = screen.GetComponentInParent<Canvas>();
                if (canvas && canvas.rootCanvas.renderMode != RenderMode.WorldSpace)
                    CanvasToWorldSpace(canvas.rootCanvas.gameObject, hdResolution, menuPosition, menuScale);
                if (screen is HUD hud) ToWrist(hud);
            }
        }

        // The inventory and the chat cluster onto the left hand's small HUD, once per HUD.
        private static void ToWrist(HUD hud)
        {
            HandController left = MotionControls.GetHandBySide(true);
            if (wristDone.ContainsKey(hud) || !left || !left.smallHud) return;
            var moved = wristDone[hud] = new List<Transform>();
            Transform wrist = left.smallHud.Canvas.transform;
            if (hud.itemInventoryDisplay)
            {
                WristInventory = hud.itemInventoryDisplay.transform;
                WristInventory.SetParent(wrist, false);
                moved.Add(WristInventory);
            }
            ChatBox chat = hud.GetComponentInChildren<ChatBox>(true);
            if (chat && chat.transform.parent is RectTransform cluster)
            {
                cluster.SetParent(wrist, false);
                moved.Add(cluster);
                WristChatBox.Attach(cluster, hud);
            }
            Utils.SetLayerRecursive(wrist.gameObject, LayerIndex.ui.intVal);
            StaticLogger.LogInfo("[VR HUD] Inventory and chat moved to the left wrist.");
        }
    }
}
